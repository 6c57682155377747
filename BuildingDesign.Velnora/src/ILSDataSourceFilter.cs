using System.Threading.Tasks;
using LorsaRa.Data;
using LorsaRa.Products;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The products of a data source that satisfy the filter, one of them selected.
	/// </summary>
	public class ILSDataSourceFilter<T> : DataSourceFilter<T> where T : Product
	{
		private T _selectedItem;

		public ILSDataSourceFilter(TaskScheduler backgroundScheduler, TaskScheduler mainScheduler)
			: base(backgroundScheduler, mainScheduler)
		{
		}

		public T SelectedItem
		{
			get => _selectedItem;
			set => SetValue(nameof(SelectedItem), !ReferenceEquals(_selectedItem, value), value, ref _selectedItem);
		}
	}
}
