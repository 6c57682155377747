/*
 * Saves where each named window was, how big it was and its state into one settings string, and
 * applies them when the window opens again. RegisterWindowStatePersistence runs Restore when the
 * window's source is initialized and Store when it is closing. Both go through Load, which parses
 * entries of the form "name=left,top,width,height,state" separated by ';'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Settings = LorsaRa.UI.WPF.Properties.Settings;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Keeps the place, size and state of windows from one start to the next, by name.
	/// </summary>
	public static class WindowStatePersistor
	{
		/// <summary>
		/// Gives <paramref name="window"/> the place, size and state it had when it was last
		/// closed, and keeps them when it is closed.
		/// </summary>
		public static void RegisterWindowStatePersistence(Window window, string name)
		{
			LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(window, nameof(window));
			window.SourceInitialized += (s, e) => Restore(window, name);
			window.Closing += (s, e) => Store(window, name);
		}

		static Dictionary<string, string> Load()
		{
			string text = Settings.Default.WindowStates ?? string.Empty;
			// Empty entries and entries without '=' are dropped. Each entry splits at its first
			// '=' only. If a name appears twice, the last one wins, so "a=1;a=2" gives a → "2".
			return text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(entry => entry.Split(new[] { '=' }, 2))
				.Where(parts => parts.Length == 2)
				.GroupBy(parts => parts[0])
				.ToDictionary(g => g.Key, g => g.Last()[1]);
		}

		static void Restore(Window window, string name)
		{
			if (!Load().TryGetValue(name, out string value))
			{
				return;
			}
			// A field that does not parse becomes NaN so the check below rejects it. For example,
			// "10,20,x,300" skips the restore.
			double[] numbers = value.Split(',').Take(4).Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
			if (numbers.Length < 4 || numbers.Any(double.IsNaN) || numbers[2] <= 0 || numbers[3] <= 0)
			{
				return;
			}
			var bounds = new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
			var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			// Bounds lying wholly outside the virtual screen are ignored, so the window keeps its
			// default placement.
			if (!screen.IntersectsWith(bounds))
			{
				return;
			}
			// Manual placement makes WPF use Left and Top instead of its startup location.
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = bounds.Left;
			window.Top = bounds.Top;
			window.Width = bounds.Width;
			window.Height = bounds.Height;
			string[] parts = value.Split(',');
			// A minimized state is never applied, so the window does not open minimized.
			if (parts.Length > 4 && Enum.TryParse(parts[4], out WindowState state) && state != WindowState.Minimized)
			{
				window.WindowState = state;
			}
		}

		static void Store(Window window, string name)
		{
			// When the window is maximized or minimized, RestoreBounds gives its normal bounds.
			// Nothing is stored if those bounds are empty.
			Rect bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
			if (bounds.IsEmpty)
			{
				return;
			}
			Dictionary<string, string> states = Load();
			// Invariant culture keeps '.' as the decimal point, so ',' stays a clear separator,
			// e.g. "100,50,800,600,Maximized".
			states[name] = string.Join(",", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.Select(d => d.ToString(CultureInfo.InvariantCulture)))
				+ "," + (window.WindowState == WindowState.Minimized ? WindowState.Normal : window.WindowState);
			Settings.Default.WindowStates = string.Join(";", states.Select(p => p.Key + "=" + p.Value));
		}
	}
}
