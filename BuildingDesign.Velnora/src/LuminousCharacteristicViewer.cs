using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Draws the polar diagram of a luminous characteristic: the luminous intensities in the planes
	/// C0-C180 (solid) and C90-C270 (dashed) around the luminaire, pointing down, with a circle every
	/// <see cref="LuminosityStep"/> candelas.
	/// </summary>
	public class LuminousCharacteristicViewer : Control
	{
		public static readonly DependencyProperty CharacteristicProperty = DependencyProperty.Register(nameof(Characteristic), typeof(LuminousCharacteristic), typeof(LuminousCharacteristicViewer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty LuminosityStepProperty = DependencyProperty.Register(nameof(LuminosityStep), typeof(double), typeof(LuminousCharacteristicViewer),
			new FrameworkPropertyMetadata(20D, FrameworkPropertyMetadataOptions.AffectsRender));

		public LuminousCharacteristic Characteristic
		{
			get => (LuminousCharacteristic)GetValue(CharacteristicProperty);
			set => SetValue(CharacteristicProperty, value);
		}

		/// <summary>
		/// The step of the circles of the diagram, in cd.
		/// </summary>
		public double LuminosityStep
		{
			get => (double)GetValue(LuminosityStepProperty);
			set => SetValue(LuminosityStepProperty, value);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var characteristic = Characteristic;
			double radius = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
			if (characteristic == null || radius <= 0)
			{
				return;
			}
			var center = new Point(ActualWidth / 2, ActualHeight / 2);
			double max = characteristic.MaxLuminousity;
			double step = LuminosityStep > 0 ? LuminosityStep : 20;
			// Enough circles of the step to hold the maximum, at most ten.
			while (max / step > 10)
			{
				step *= 2;
			}
			double scaleMax = Math.Max(step, Math.Ceiling(max / step) * step);
			var gridPen = new Pen(Brushes.LightGray, 1);
			for (double value = step; value <= scaleMax + step / 2; value += step)
			{
				drawingContext.DrawEllipse(null, gridPen, center, radius * value / scaleMax, radius * value / scaleMax);
			}
			drawingContext.DrawLine(gridPen, new Point(center.X - radius, center.Y), new Point(center.X + radius, center.Y));
			drawingContext.DrawLine(gridPen, new Point(center.X, center.Y - radius), new Point(center.X, center.Y + radius));

			var brush = Foreground ?? Brushes.Black;
			DrawPlane(drawingContext, characteristic, 0, Math.PI, center, radius / scaleMax, new Pen(brush, 1.5));
			DrawPlane(drawingContext, characteristic, Math.PI / 2, 3 * Math.PI / 2, center, radius / scaleMax, new Pen(brush, 1.5) { DashStyle = DashStyles.Dash });

			var text = new FormattedText($"{scaleMax:F0} cd", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 10, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
			drawingContext.DrawText(text, new Point(center.X + 2, center.Y + radius - text.Height));
		}

		/// <summary>
		/// The curve of the plane <paramref name="c1"/> on the right and its opposite plane
		/// <paramref name="c2"/> on the left, γ = 0 pointing down.
		/// </summary>
		private static void DrawPlane(DrawingContext drawingContext, LuminousCharacteristic characteristic, double c1, double c2, Point center, double scale, Pen pen)
		{
			const int steps = 72;
			var geometry = new StreamGeometry();
			using (var context = geometry.Open())
			{
				for (int i = 0; i <= 2 * steps; i++)
				{
					// From γ = 180° on the left (plane c2) down to γ = 0 and up to γ = 180° on the right (plane c1).
					double gama = Math.PI * Math.Abs(i - steps) / steps;
					double c = i < steps ? c2 : c1;
					double r = characteristic.Evaluate(c, gama) * scale;
					double side = i < steps ? -1 : 1;
					var point = new Point(center.X + side * r * Math.Sin(gama), center.Y + r * Math.Cos(gama));
					if (i == 0)
					{
						context.BeginFigure(point, false, false);
					}
					else
					{
						context.LineTo(point, true, true);
					}
				}
			}
			geometry.Freeze();
			drawingContext.DrawGeometry(null, pen, geometry);
		}
	}
}
