using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Events;

namespace LorsaRa.Data
{
	/// <summary>
	/// The items of type <typeparamref name="T"/> of a data source that satisfy
	/// <see cref="Condition"/>, loaded in the background and handed over on the main thread.
	/// </summary>
	public class DataSourceFilter<T> : NotifyPropertyChange
	{
		readonly TaskScheduler _backgroundScheduler;
		readonly TaskScheduler _mainScheduler;
		IDataSource _dataSource;
		ICondition<T> _condition;
		IList<T> _items;
		bool _isLoadingItems;

		public DataSourceFilter(TaskScheduler backgroundScheduler, TaskScheduler mainScheduler)
		{
			_backgroundScheduler = backgroundScheduler ?? TaskScheduler.Default;
			_mainScheduler = mainScheduler ?? TaskScheduler.Default;
		}

		public IDataSource DataSource
		{
			get => _dataSource;
			set => SetValue(nameof(DataSource), _dataSource != value, value, ref _dataSource);
		}

		/// <summary>
		/// The condition the items satisfy; null lets all pass.
		/// </summary>
		public ICondition<T> Condition
		{
			get => _condition;
			set => SetValue(nameof(Condition), _condition != value, value, ref _condition);
		}

		/// <summary>
		/// The items loaded last.
		/// </summary>
		public IList<T> Items
		{
			get => _items;
			private set => SetValue(nameof(Items), _items != value, value, ref _items);
		}

		public bool IsLoadingItems
		{
			get => _isLoadingItems;
			private set => SetValue(nameof(IsLoadingItems), _isLoadingItems != value, value, ref _isLoadingItems);
		}

		/// <summary>
		/// Loads the items of the data source that satisfy the condition.
		/// </summary>
		public Task LoadItems()
		{
			IDataSource dataSource = _dataSource;
			ICondition<T> condition = _condition;
			IsLoadingItems = true;
			return Task.Factory.StartNew(() =>
			{
				if (dataSource == null || !dataSource.IsAvailable)
				{
					return new List<T>();
				}
				IEnumerable<T> items = dataSource.Query<T>();
				if (condition != null && !condition.IsAlwaysSatisfied())
				{
					items = items.Where(condition.IsSatisfied);
				}
				return items.ToList();
			}, default, TaskCreationOptions.None, _backgroundScheduler).ContinueWith(task =>
			{
				if (task.IsFaulted)
				{
					ApplicationLog.Instance.AddException(task.Exception);
				}
				Items = task.IsCompletedSuccessfully ? task.Result : new List<T>();
				IsLoadingItems = false;
			}, _mainScheduler);
		}
	}
}
