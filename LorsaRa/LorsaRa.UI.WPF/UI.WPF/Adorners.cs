using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Shows one adorner at a time, such as the place where a dragged item would be dropped.
	/// </summary>
	public class AdornerManager
	{
		Adorner _adorner;
		AdornerLayer _layer;

		public static AdornerManager Instance { get; } = new AdornerManager();

		/// <summary>
		/// Shows <paramref name="adorner"/> in place of the one shown before.
		/// </summary>
		public void SetAdorner(Adorner adorner)
		{
			RemoveAdorner();
			_layer = AdornerLayer.GetAdornerLayer(adorner.AdornedElement);
			if (_layer != null)
			{
				_layer.Add(adorner);
				_adorner = adorner;
			}
		}

		public void RemoveAdorner()
		{
			if (_adorner != null)
			{
				_layer?.Remove(_adorner);
			}
			_adorner = null;
			_layer = null;
		}
	}

	/// <summary>
	/// A line marking where dragged items would be dropped: above or below the element, or into it.
	/// </summary>
	public class DnDAdorner : Adorner
	{
		public enum Placement
		{
			Top,
			Bottom,
			TargetChild,
		}

		readonly Placement _placement;

		public DnDAdorner(UIElement adornedElement, Placement placement)
			: base(adornedElement)
		{
			_placement = placement;
			IsHitTestVisible = false;
		}

		public Pen Pen { get; set; } = new Pen(Brushes.Black, 2);

		protected override void OnRender(DrawingContext drawingContext)
		{
			var size = AdornedElement.RenderSize;
			switch (_placement)
			{
				case Placement.Top:
					drawingContext.DrawLine(Pen, new Point(0, 0), new Point(size.Width, 0));
					break;
				case Placement.Bottom:
					drawingContext.DrawLine(Pen, new Point(0, size.Height), new Point(size.Width, size.Height));
					break;
				default:
					drawingContext.DrawRectangle(null, Pen, new Rect(size));
					break;
			}
		}
	}
}
