using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using SettingsHelper = LorsaRa.Common.UserSettings.Helper;

namespace LorsaRa.UI.WPF.UserSettings
{
	/// <summary>
	/// Keeps the layout of controls between the runs: a control given a path by
	/// <see cref="SetControlPath"/> has the column widths of the tables inside it stored under that
	/// path when it is unloaded and set again when it is loaded.
	/// </summary>
	public static class Helper
	{
		public static readonly DependencyProperty ControlPathProperty = DependencyProperty.RegisterAttached("ControlPath", typeof(string), typeof(Helper),
			new PropertyMetadata(null, OnControlPathChanged));

		const string ColumnWidths = "ColumnWidths";

		public static string GetControlPath(DependencyObject element) => (string)element.GetValue(ControlPathProperty);

		/// <summary>
		/// Names <paramref name="element"/> for its user settings.
		/// </summary>
		public static void SetControlPath(this DependencyObject element, string path)
		{
			ValidationHelper.ValidateNonNullArgument(element, nameof(element));
			element.SetValue(ControlPathProperty, path);
		}

		static void OnControlPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is FrameworkElement element))
			{
				return;
			}
			element.Loaded -= OnLoaded;
			element.Unloaded -= OnUnloaded;
			if (e.NewValue != null)
			{
				element.Loaded += OnLoaded;
				element.Unloaded += OnUnloaded;
				if (element.IsLoaded)
				{
					Restore(element);
				}
			}
		}

		static void OnLoaded(object sender, RoutedEventArgs e) => Restore((FrameworkElement)sender);

		static void OnUnloaded(object sender, RoutedEventArgs e) => Store((FrameworkElement)sender);

		static IEnumerable<DataGrid> Tables(FrameworkElement element)
		{
			return (element is DataGrid grid ? new[] { grid } : Enumerable.Empty<DataGrid>()).Concat(element.AllChildren().OfType<DataGrid>());
		}

		static void Restore(FrameworkElement element)
		{
			string path = GetControlPath(element);
			if (path == null || !SettingsHelper.Settings.TryGetValue(path, out IEnumerable<IUserSettings> settings))
			{
				return;
			}
			var converter = new DataGridLengthConverter();
			int index = 0;
			foreach (DataGrid table in Tables(element))
			{
				string[] widths = settings.GetSettingsValue<string[]>(ColumnWidths + index++, null);
				for (int i = 0; widths != null && i < widths.Length && i < table.Columns.Count; i++)
				{
					try
					{
						table.Columns[i].Width = (DataGridLength)converter.ConvertFromString(null, CultureInfo.InvariantCulture, widths[i]);
					}
					catch (Exception exception)
					{
						ApplicationLog.Instance.AddException(exception);
					}
				}
			}
		}

		static void Store(FrameworkElement element)
		{
			string path = GetControlPath(element);
			if (path == null)
			{
				return;
			}
			var converter = new DataGridLengthConverter();
			var settings = new List<IUserSettings>();
			int index = 0;
			foreach (DataGrid table in Tables(element))
			{
				SettingsHelper.Add(settings, ColumnWidths + index++, table.Columns.Select(c => converter.ConvertToString(null, CultureInfo.InvariantCulture, c.Width)).ToArray());
			}
			if (settings.Count > 0)
			{
				SettingsHelper.Settings[path] = settings;
			}
		}
	}

	/// <summary>
	/// The heights of the rows and the widths of the columns of a grid.
	/// </summary>
	public class GridSettings : IUserSettings, ISerializable
	{
		GridSettings(string name, string[] rowHeights, string[] columnWidths)
		{
			Name = name;
			RowHeights = rowHeights ?? Array.Empty<string>();
			ColumnWidths = columnWidths ?? Array.Empty<string>();
		}

		public string Name { get; }

		public string[] RowHeights { get; }

		public string[] ColumnWidths { get; }

		/// <summary>
		/// The settings of the rows and columns of <paramref name="grid"/> now.
		/// </summary>
		public static GridSettings Create(Grid grid, string name)
		{
			ValidationHelper.ValidateNonNullArgument(grid, nameof(grid));
			var converter = new GridLengthConverter();
			return new GridSettings(name,
				grid.RowDefinitions.Select(r => converter.ConvertToString(null, CultureInfo.InvariantCulture, r.Height)).ToArray(),
				grid.ColumnDefinitions.Select(c => converter.ConvertToString(null, CultureInfo.InvariantCulture, c.Width)).ToArray());
		}

		/// <summary>
		/// Gives the rows and columns of <paramref name="grid"/> the kept sizes.
		/// </summary>
		public void SetupGrid(Grid grid)
		{
			if (grid == null)
			{
				return;
			}
			var converter = new GridLengthConverter();
			for (int i = 0; i < RowHeights.Length && i < grid.RowDefinitions.Count; i++)
			{
				grid.RowDefinitions[i].Height = (GridLength)converter.ConvertFromString(null, CultureInfo.InvariantCulture, RowHeights[i]);
			}
			for (int i = 0; i < ColumnWidths.Length && i < grid.ColumnDefinitions.Count; i++)
			{
				grid.ColumnDefinitions[i].Width = (GridLength)converter.ConvertFromString(null, CultureInfo.InvariantCulture, ColumnWidths[i]);
			}
		}

		public void Serialize(ISerializationData data)
		{
			data.Add(Name, nameof(Name));
			data.AddArray(RowHeights, nameof(RowHeights));
			data.AddArray(ColumnWidths, nameof(ColumnWidths));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new GridSettings(data.GetPropertyValue<string>(nameof(Name)),
					data.GetPropertyValue<IEnumerable<string>>(nameof(RowHeights), null)?.ToArray(),
					data.GetPropertyValue<IEnumerable<string>>(nameof(ColumnWidths), null)?.ToArray());
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The places of the tool bars of a tray: for each tool bar (by name) its band and its index
	/// in the band.
	/// </summary>
	public class ToolBarTraySettings : IUserSettings, ISerializable
	{
		readonly Dictionary<string, Tuple<int, int>> _toolbars = new Dictionary<string, Tuple<int, int>>();

		/// <param name="name">The name of the setting.</param>
		/// <param name="toolbars">The name, band and band index of each tool bar.</param>
		public ToolBarTraySettings(string name, params Tuple<string, int, int>[] toolbars)
		{
			Name = name;
			foreach (var toolbar in toolbars ?? Array.Empty<Tuple<string, int, int>>())
			{
				if (!string.IsNullOrEmpty(toolbar?.Item1))
				{
					_toolbars[toolbar.Item1] = Tuple.Create(toolbar.Item2, toolbar.Item3);
				}
			}
		}

		public string Name { get; }

		/// <summary>
		/// The band and band index kept for the tool bar named <paramref name="toolbarName"/>;
		/// null when none is kept.
		/// </summary>
		public Tuple<int, int> GetToolbarData(string toolbarName)
		{
			return toolbarName != null && _toolbars.TryGetValue(toolbarName, out Tuple<int, int> data) ? data : null;
		}

		/// <summary>
		/// Keeps the places the named tool bars of <paramref name="tray"/> have now.
		/// </summary>
		public void SetupFrom(ToolBarTray tray)
		{
			if (tray == null)
			{
				return;
			}
			foreach (ToolBar toolBar in tray.ToolBars.Where(t => !string.IsNullOrEmpty(t.Name)))
			{
				_toolbars[toolBar.Name] = Tuple.Create(toolBar.Band, toolBar.BandIndex);
			}
		}

		public void Serialize(ISerializationData data)
		{
			data.Add(Name, nameof(Name));
			data.AddArray(_toolbars.Keys.ToArray(), "Names");
			data.AddArray(_toolbars.Values.Select(v => v.Item1).ToArray(), "Bands");
			data.AddArray(_toolbars.Values.Select(v => v.Item2).ToArray(), "BandIndices");
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				string[] names = data.GetPropertyValue<IEnumerable<string>>("Names", null)?.ToArray() ?? Array.Empty<string>();
				int[] bands = data.GetPropertyValue<IEnumerable<int>>("Bands", null)?.ToArray() ?? Array.Empty<int>();
				int[] indices = data.GetPropertyValue<IEnumerable<int>>("BandIndices", null)?.ToArray() ?? Array.Empty<int>();
				int count = System.Math.Min(names.Length, System.Math.Min(bands.Length, indices.Length));
				return new ToolBarTraySettings(data.GetPropertyValue<string>(nameof(Name)), Enumerable.Range(0, count).Select(i => Tuple.Create(names[i], bands[i], indices[i])).ToArray());
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
