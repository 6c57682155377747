/*
 * A camera of the plane whose view covers a width of the plane. Zoom fits that width to a bounding
 * box and moves the node to the box's Position. Serialize and the nested Activator write and read
 * the width alongside what the base node stores.
 */
using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Nodes.D2
{
	/// <summary>
	/// A camera of the plane: it shows a given width of the plane around its position.
	/// </summary>
	public class CameraNode : CameraNode<Vector2>
	{
		double _width;

		/// <summary>
		/// Only Activator uses this constructor, and it sets _width afterwards.
		/// </summary>
		CameraNode()
		{
		}

		/// <param name="width">The width of the plane the view shows.</param>
		public CameraNode(double width)
		{
			_width = width;
		}

		public double Width
		{
			get => _width;
			set => SetValue(nameof(Width), value != _width, value, ref _width);
		}

		public override void Zoom(IBoundingBox<Vector2> boundingBox, Vector2 padding, SizeModes3D mode, double aspectRatio)
		{
			if (boundingBox == null || boundingBox.IsEmpty)
			{
				return;
			}
			if (aspectRatio <= 0.0 || double.IsNaN(aspectRatio))
			{
				aspectRatio = 1.0;
			}
			var halfSize = boundingBox.HalfSize;
			// Example with half size 4 by 1, padding 0.25 on both axes, aspect 2, and a mode with
			// both or neither of Width and Height and no Expand. Then byWidth = 5 / 2 = 2.5
			// against 1.25, and the larger value, 2.5, is chosen. Width becomes 2 × 2.5 × 2 = 10.
			double halfViewHeight = FittedHalfHeight(halfSize.X1 * (1.0 + padding.X1), halfSize.X2 * (1.0 + padding.X2), mode, aspectRatio);
			// A box with zero size gives 0 here. In that case the width is kept and only the
			// position changes.
			if (halfViewHeight > 0.0)
			{
				Width = 2.0 * halfViewHeight * aspectRatio;
			}
			var position = boundingBox.Position;
			Transformation = MatrixD2.Translation(position.X1, position.X2);
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_width, nameof(Width));
		}

		public new class Activator : SceneNode<Vector2>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new CameraNode();

			public override void FillProperties(IDeserializationData data, object item)
			{
				// The width is written to the field directly, bypassing the Width setter, and it
				// is 1.0 when the data has no value for it.
				base.FillProperties(data, item);
				((CameraNode)item)._width = data.GetPropertyValue(nameof(Width), 1.0);
			}
		}
	}
}
