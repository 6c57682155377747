/*
 * Keeps DataGrid column widths between runs for any element given a path through an attached
 * property. Setting the path hooks Loaded and Unloaded: loading reads the widths from the shared
 * settings store under that path, unloading writes them back. Tables are matched by their position
 * in the order Tables gives, so restoring needs the same tables in the same order. Widths are kept
 * as invariant-culture strings made by DataGridLengthConverter.
 */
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
			// Removing the handlers first keeps a repeated path change from hooking them twice; a
			// null path leaves them removed.
			element.Loaded -= OnLoaded;
			element.Unloaded -= OnUnloaded;
			if (e.NewValue != null)
			{
				element.Loaded += OnLoaded;
				element.Unloaded += OnUnloaded;
				// An element that is already loaded gets no Loaded event, so its widths are set at
				// once.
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
			// The element itself comes first when it is a table, so its key ends in 0.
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
				// The key is the constant plus the table's position, such as "ColumnWidths1" for
				// the second table; columns beyond the kept widths keep their own.
				string[] widths = settings.GetSettingsValue<string[]>(ColumnWidths + index++, null);
				for (int i = 0; widths != null && i < widths.Length && i < table.Columns.Count; i++)
				{
					try
					{
						// A width that fails to convert is logged and skipped, and the other
						// columns still get theirs.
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
			// An element with no tables leaves the entry stored for its path untouched.
			if (settings.Count > 0)
			{
				SettingsHelper.Settings[path] = settings;
			}
		}
	}
}
