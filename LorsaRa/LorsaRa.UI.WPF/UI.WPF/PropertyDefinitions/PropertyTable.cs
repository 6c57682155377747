using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LorsaRa.Common;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using CommonMetadata = LorsaRa.Common.Metadata;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// A table of items with a column each property of <see cref="Properties"/>. A column
	/// header shows the filter condition of its property (<see cref="Metadata{T}.Condition"/>);
	/// the rows are the items that pass all the filters. A cell shows the value through a
	/// property control, or as a text (<see cref="Metadata.UseTextColumn"/>), or through the
	/// viewer template of the property (<see cref="Metadata.DirectViewerTemplateToDataGridColumn"/>).
	/// </summary>
	public class PropertyTable : DataGrid
	{
		/// <summary>
		/// Clears the filters of the columns.
		/// </summary>
		public static readonly RoutedUICommand ClearFiltersCommand = new RoutedUICommand(LorsaRa.UI.WPF.Properties.Resources.ClearFilters, "ClearFilters", typeof(PropertyTable));

		public static readonly DependencyProperty PropertiesProperty = DependencyProperty.Register(nameof(Properties), typeof(IEnumerable<IProperty>), typeof(PropertyTable),
			new PropertyMetadata(null, OnPropertiesCollectionChanged));

		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(string), typeof(PropertyTable),
			new PropertyMetadata(null, OnPropertiesChanged));

		readonly List<ICondition> _filters = new List<ICondition>();

		static PropertyTable()
		{
			AutoGenerateColumnsProperty.OverrideMetadata(typeof(PropertyTable), new FrameworkPropertyMetadata(false));
			CanUserAddRowsProperty.OverrideMetadata(typeof(PropertyTable), new FrameworkPropertyMetadata(false));
			CanUserDeleteRowsProperty.OverrideMetadata(typeof(PropertyTable), new FrameworkPropertyMetadata(false));
		}

		public PropertyTable()
		{
			((INotifyCollectionChanged)Items).CollectionChanged += (s, e) => ItemsCollectionChanged?.Invoke(this, e);
			CommandBindings.Add(new CommandBinding(ClearFiltersCommand, (s, e) => ClearFilters()));
			LoadingRow += OnLoadingRow;
			UnloadingRow += OnUnloadingRow;
		}

		/// <summary>
		/// The properties shown in the columns.
		/// </summary>
		public IEnumerable<IProperty> Properties
		{
			get => (IEnumerable<IProperty>)GetValue(PropertiesProperty);
			set => SetValue(PropertiesProperty, value);
		}

		/// <summary>
		/// The context the metadata of the properties is read in.
		/// </summary>
		public string Context
		{
			get => (string)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		/// <summary>
		/// Raised when a row is double clicked.
		/// </summary>
		public event EventHandler<DataGridRowEventArgs> RowDoubleClicked;

		/// <summary>
		/// Raised when the rows shown change (the items or the filters); the sender is the table.
		/// </summary>
		public event NotifyCollectionChangedEventHandler ItemsCollectionChanged;

		void OnLoadingRow(object sender, DataGridRowEventArgs e)
		{
			e.Row.MouseDoubleClick += OnRowMouseDoubleClick;
		}

		void OnUnloadingRow(object sender, DataGridRowEventArgs e)
		{
			e.Row.MouseDoubleClick -= OnRowMouseDoubleClick;
		}

		void OnRowMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (sender is DataGridRow row)
			{
				RowDoubleClicked?.Invoke(this, new DataGridRowEventArgs(row));
			}
		}

		#region Columns

		static void OnPropertiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((PropertyTable)d).UpdateColumns();
		}

		/// <summary>
		/// The columns follow the properties also when a list of them changes its items.
		/// </summary>
		static void OnPropertiesCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var table = (PropertyTable)d;
			if (e.OldValue is INotifyCollectionChanged oldProperties)
			{
				oldProperties.CollectionChanged -= table.OnPropertiesItemsChanged;
			}
			if (e.NewValue is INotifyCollectionChanged newProperties)
			{
				newProperties.CollectionChanged += table.OnPropertiesItemsChanged;
			}
			table.UpdateColumns();
		}

		void OnPropertiesItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateColumns();
		}

		/// <summary>
		/// Makes the columns of the properties again.
		/// </summary>
		public void UpdateColumns()
		{
			foreach (ICondition filter in _filters)
			{
				if (filter is INotifyPropertyChanged notifying)
				{
					notifying.PropertyChanged -= OnFilterChanged;
				}
			}
			_filters.Clear();
			Columns.Clear();
			string context = Context;
			foreach (IProperty property in Properties ?? Enumerable.Empty<IProperty>())
			{
				if (property == null || !CommonMetadata.IsEnabled.GetValue(property.Metadata, null, context))
				{
					continue;
				}
				ICondition filter = Metadata<object>.Condition.GetValue(property.Metadata, null, context);
				if (filter != null)
				{
					_filters.Add(filter);
					if (filter is INotifyPropertyChanged notifying)
					{
						notifying.PropertyChanged += OnFilterChanged;
					}
				}
				DataGridColumn column = CreateColumn(property, context);
				column.Header = CreateHeader(property, context, filter);
				column.Width = Metadata.PropertyTableColumnWidth.GetValue(property.Metadata, null, context);
				Columns.Add(column);
			}
			ApplyFilters();
		}

		static object CreateHeader(IProperty property, string context, ICondition filter)
		{
			var header = new StackPanel();
			header.Children.Add(new TextBlock { Text = Helper.NameWithDisplayQuality(property, null, context), FontWeight = FontWeights.SemiBold });
			if (filter != null)
			{
				header.Children.Add(new ContentPresenter { Content = filter, Margin = new Thickness(0, 2, 0, 0) });
			}
			return header;
		}

		DataGridColumn CreateColumn(IProperty property, string context)
		{
			MetadataCollection metadata = property.Metadata;
			var rowValue = new DelegateConverter(row => row != null && property.TryGetValue(row, out object value) ? value : null);
			if (Metadata.UseTextColumn.GetValue(metadata, null, context))
			{
				return new DataGridTextColumn
				{
					IsReadOnly = true,
					Binding = new Binding
					{
						Mode = BindingMode.OneWay,
						Converter = new DelegateConverter(row => row != null && property.TryGetValue(row, out object value)
							? Helper.FormatPropertyValue(value, property, row, context, false)?.ToString()
							: null),
					},
				};
			}
			DataTemplate viewer = WpfMetadata.ViewerTemplate.GetValue(metadata, null, context);
			bool readOnly = CommonMetadata.IsReadOnly.GetValue(metadata, null, context);
			if (viewer != null && readOnly && Metadata.DirectViewerTemplateToDataGridColumn.GetValue(metadata, null, context))
			{
				var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
				presenter.SetBinding(ContentPresenter.ContentProperty, new Binding { Mode = BindingMode.OneWay, Converter = rowValue });
				presenter.SetValue(ContentPresenter.ContentTemplateProperty, viewer);
				return new DataGridTemplateColumn { IsReadOnly = true, CellTemplate = new DataTemplate { VisualTree = presenter } };
			}
			var cell = new FrameworkElementFactory(typeof(PropertyControl));
			cell.SetValue(PropertyControl.PropertyProperty, property);
			cell.SetValue(PropertyControl.ContextProperty, context);
			cell.SetValue(PropertyControl.ShowHeaderProperty, false);
			cell.SetValue(PropertyControl.ShowQualityProperty, false);
			cell.SetBinding(PropertyControl.ItemProperty, new Binding { Mode = BindingMode.OneWay });
			return new DataGridTemplateColumn { IsReadOnly = true, CellTemplate = new DataTemplate { VisualTree = cell } };
		}

		#endregion

		#region Filters

		void OnFilterChanged(object sender, PropertyChangedEventArgs e)
		{
			ApplyFilters();
		}

		void ApplyFilters()
		{
			ICondition[] filters = _filters.Where(f => !f.IsAlwaysSatisfied()).ToArray();
			if (!Items.CanFilter)
			{
				return;
			}
			Items.Filter = filters.Length == 0 ? null : new Predicate<object>(item => filters.All(f => f.IsSatisfied(item)));
		}

		/// <summary>
		/// Sets back the filters of the columns so that all the items are shown.
		/// </summary>
		public void ClearFilters()
		{
			foreach (ICondition filter in _filters.ToArray())
			{
				(filter as Condition<object>)?.Clear();
			}
			ApplyFilters();
		}

		#endregion
	}
}
