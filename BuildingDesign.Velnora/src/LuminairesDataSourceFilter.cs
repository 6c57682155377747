using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The luminaires of the local database of the current producer (<see cref="Suppliers"/>). Before
	/// a producer's luminaires are read, its database is brought up to date with the remote one by
	/// the update service, when one is given.
	/// </summary>
	public class LuminairesDataSourceFilter : ILSDataSourceFilter<Luminaire>
	{
		/// <summary>
		/// The properties shown of a luminaire: the filtered ones (all when none are given) and the
		/// additional ones.
		/// </summary>
		public class LuminairePropertiesProvider : PropertyProvider
		{
			public IList<IProperty> AdditionalProperties { get; } = new ObservableCollection<IProperty>();

			public IEnumerable<IProperty> FilteredProperties { get; set; }

			protected override bool DoIsValid(object item) => item is Luminaire;

			protected override void DoPropertiesOf(object item, List<IProperty> properties)
			{
				if (FilteredProperties != null)
				{
					properties.AddRange(FilteredProperties);
				}
				else
				{
					base.DoPropertiesOf(item, properties);
				}
				properties.AddRange(AdditionalProperties.Where(p => !properties.Contains(p)));
			}
		}

		private readonly ILuminaireDatabaseUpdateService _updateService;
		private BuildingDesign.Project.Project _project;

		public LuminairesDataSourceFilter(TaskScheduler backgroundScheduler, TaskScheduler mainScheduler, ILuminaireDatabaseUpdateService updateService)
			: base(backgroundScheduler, mainScheduler)
		{
			_updateService = updateService;
			Suppliers = new NotifyChangeListWithCurrent<Subject>(Helper.GetAllLuminaireSuppliers());
			Suppliers.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == nameof(Suppliers.Current))
				{
					SetDataSourceFromProducer();
				}
			};
		}

		/// <summary>
		/// The producers of luminaires; the luminaires of the current one are listed.
		/// </summary>
		public NotifyChangeListWithCurrent<Subject> Suppliers { get; }

		public BuildingDesign.Project.Project Project => _project;

		/// <summary>
		/// Starts with the producer and the luminaire of <paramref name="selectedLuminaire"/> (the one
		/// replaced), else with the first producer.
		/// </summary>
		public void Init(BuildingDesign.Project.Project project, Luminaire selectedLuminaire)
		{
			_project = project;
			Subject producer = selectedLuminaire?.Producer;
			Subject current = producer == null ? null : Suppliers.FirstOrDefault(s => s.VelnoraId() == producer.VelnoraId());
			Suppliers.Current = current ?? Suppliers.FirstOrDefault();
			SelectedItem = selectedLuminaire;
		}

		/// <summary>
		/// Reads the luminaires of the current producer.
		/// </summary>
		public void StartLoading()
		{
			if (DataSource == null)
			{
				SetDataSourceFromProducer();
			}
			else
			{
				LoadItems();
			}
		}

		/// <summary>
		/// Makes the database of the current producer the data source, updated first from the
		/// remote one when that is newer, and reads its luminaires.
		/// </summary>
		public async void SetDataSourceFromProducer()
		{
			Subject producer = Suppliers.Current;
			if (DataSource is IDataSourceClosable closable)
			{
				closable.Close();
			}
			DataSource = null;
			if (producer == null)
			{
				await LoadItems();
				return;
			}

			int producerId = producer.VelnoraId();
			if (_updateService != null && !Helper.IsUserProducer(producer))
			{
				try
				{
					var infos = await _updateService.GetLocalAndRemoteDatabaseInfos(producerId);
					if (infos?.Item2 != null && (infos.Item1 == null || infos.Item1.LastEditDate < infos.Item2.LastEditDate))
					{
						await _updateService.DownloadDatabase(producerId, Helper.LuminairesAreInFreeDB(producer), infos.Item2);
					}
				}
				catch (System.Exception e)
				{
					ApplicationLog.Instance.AddException(e);
				}
			}
			if (!ReferenceEquals(producer, Suppliers.Current))
			{
				return;
			}
			DataSource = Helper.OpenLuminairesDataSource(producerId);
			await LoadItems();
		}
	}
}
