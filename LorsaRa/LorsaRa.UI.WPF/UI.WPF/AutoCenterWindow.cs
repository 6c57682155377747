using System;
using System.Windows;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A window that keeps itself centred on its owner (or on <see cref="Bounds"/>, or the
	/// screen) as its size changes, and inside <see cref="Bounds"/>.
	/// </summary>
	public class AutoCenterWindow : Window
	{
		public AutoCenterWindow()
		{
			SizeChanged += OnSizeChanged;
			Loaded += (s, e) => Center();
		}

		/// <summary>
		/// True centres the window only once it is loaded, not while it first sizes itself.
		/// </summary>
		public bool AutoCenterOnlyAfterLoaded { get; set; }

		/// <summary>
		/// The area the window is kept in; empty for the work area of the screen.
		/// </summary>
		public System.Drawing.Rectangle Bounds { get; set; }

		void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (AutoCenterOnlyAfterLoaded && !IsLoaded)
			{
				return;
			}
			Center();
		}

		void Center()
		{
			if (WindowState != WindowState.Normal)
			{
				return;
			}
			Rect area = Bounds.IsEmpty ? SystemParameters.WorkArea : new Rect(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
			Rect around = area;
			if (Owner != null && Owner.IsLoaded && Owner.WindowState == WindowState.Normal)
			{
				around = new Rect(Owner.Left, Owner.Top, Owner.ActualWidth, Owner.ActualHeight);
			}
			double left = around.Left + (around.Width - ActualWidth) / 2;
			double top = around.Top + (around.Height - ActualHeight) / 2;
			Left = System.Math.Max(area.Left, System.Math.Min(left, area.Right - ActualWidth));
			Top = System.Math.Max(area.Top, System.Math.Min(top, area.Bottom - ActualHeight));
		}
	}
}
