using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;

namespace LorsaRa.UI.WPF.UserSettings
{
	/// <summary>
	/// The sizes of the rows and columns of a grid, kept between runs.
	/// </summary>
	public class GridSettings : IUserSettings, ISerializable
	{
		readonly double[] _rowHeights;
		readonly double[] _rowUnits;
		readonly double[] _columnWidths;
		readonly double[] _columnUnits;

		public GridSettings(string name, double[] rowHeights, double[] rowUnits, double[] columnWidths, double[] columnUnits)
		{
			Name = name;
			_rowHeights = rowHeights ?? Array.Empty<double>();
			_rowUnits = rowUnits ?? Array.Empty<double>();
			_columnWidths = columnWidths ?? Array.Empty<double>();
			_columnUnits = columnUnits ?? Array.Empty<double>();
		}

		public string Name { get; }

		/// <summary>
		/// The settings of the rows and columns <paramref name="grid"/> has now.
		/// </summary>
		public static GridSettings Create(Grid grid, string name)
		{
			return new GridSettings(name,
				grid.RowDefinitions.Select(r => r.Height.Value).ToArray(),
				grid.RowDefinitions.Select(r => (double)r.Height.GridUnitType).ToArray(),
				grid.ColumnDefinitions.Select(c => c.Width.Value).ToArray(),
				grid.ColumnDefinitions.Select(c => (double)c.Width.GridUnitType).ToArray());
		}

		/// <summary>
		/// Gives the rows and columns of <paramref name="grid"/> the kept sizes; rows and columns
		/// the settings do not know keep theirs.
		/// </summary>
		public void SetupGrid(Grid grid)
		{
			if (grid == null)
			{
				return;
			}
			for (int i = 0; i < grid.RowDefinitions.Count && i < _rowHeights.Length && i < _rowUnits.Length; i++)
			{
				grid.RowDefinitions[i].Height = new GridLength(_rowHeights[i], (GridUnitType)(int)_rowUnits[i]);
			}
			for (int i = 0; i < grid.ColumnDefinitions.Count && i < _columnWidths.Length && i < _columnUnits.Length; i++)
			{
				grid.ColumnDefinitions[i].Width = new GridLength(_columnWidths[i], (GridUnitType)(int)_columnUnits[i]);
			}
		}

		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Name, nameof(Name));
			data.AddArray(_rowHeights, "RowHeights");
			data.AddArray(_rowUnits, "RowUnits");
			data.AddArray(_columnWidths, "ColumnWidths");
			data.AddArray(_columnUnits, "ColumnUnits");
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new GridSettings(data.GetPropertyValue<string>(nameof(Name)),
				data.GetPropertyValue<double[]>("RowHeights"), data.GetPropertyValue<double[]>("RowUnits"),
				data.GetPropertyValue<double[]>("ColumnWidths"), data.GetPropertyValue<double[]>("ColumnUnits"));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The places of the tool bars of a tool bar tray, by their names: band and index in the band.
	/// </summary>
	public class ToolBarTraySettings : IUserSettings, ISerializable
	{
		Tuple<string, int, int>[] _toolBars;

		public ToolBarTraySettings(string name, Tuple<string, int, int>[] toolBars)
		{
			Name = name;
			_toolBars = toolBars ?? Array.Empty<Tuple<string, int, int>>();
		}

		public string Name { get; }

		/// <summary>
		/// Takes the places the tool bars of <paramref name="toolBarTray"/> have now.
		/// </summary>
		public void SetupFrom(ToolBarTray toolBarTray)
		{
			_toolBars = toolBarTray.ToolBars.Where(t => !string.IsNullOrEmpty(t.Name)).Select(t => Tuple.Create(t.Name, t.Band, t.BandIndex)).ToArray();
		}

		/// <summary>
		/// The kept band and index in the band of the tool bar named <paramref name="toolBarName"/>;
		/// null when it has no kept place.
		/// </summary>
		public Tuple<int, int> GetToolbarData(string toolBarName)
		{
			var place = _toolBars.FirstOrDefault(t => t.Item1 == toolBarName);
			return place == null ? null : Tuple.Create(place.Item2, place.Item3);
		}

		/// <summary>
		/// Puts the tool bars of <paramref name="toolBarTray"/> in their kept places.
		/// </summary>
		public void SetupToolBarTray(ToolBarTray toolBarTray)
		{
			if (toolBarTray == null)
			{
				return;
			}
			foreach (ToolBar toolBar in toolBarTray.ToolBars)
			{
				var place = _toolBars.FirstOrDefault(t => t.Item1 == toolBar.Name);
				if (place != null)
				{
					toolBar.Band = place.Item2;
					toolBar.BandIndex = place.Item3;
				}
			}
		}

		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Name, nameof(Name));
			data.AddArray(_toolBars.Select(t => t.Item1).ToArray(), "ToolBars");
			data.AddArray(_toolBars.Select(t => (double)t.Item2).ToArray(), "Bands");
			data.AddArray(_toolBars.Select(t => (double)t.Item3).ToArray(), "BandIndices");
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				var names = data.GetPropertyValue<string[]>("ToolBars") ?? Array.Empty<string>();
				var bands = data.GetPropertyValue<double[]>("Bands") ?? Array.Empty<double>();
				var indices = data.GetPropertyValue<double[]>("BandIndices") ?? Array.Empty<double>();
				var toolBars = names.Select((n, i) => Tuple.Create(n, i < bands.Length ? (int)bands[i] : 0, i < indices.Length ? (int)indices[i] : i)).ToArray();
				return new ToolBarTraySettings(data.GetPropertyValue<string>(nameof(Name)), toolBars);
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
