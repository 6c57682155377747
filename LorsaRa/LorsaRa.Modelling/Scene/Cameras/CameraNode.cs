using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A camera: a node whose transformation places the view in the scene.
	/// </summary>
	public interface ICameraNode<V> : ISceneNode<V>
	{
		/// <summary>
		/// The transformation from the space of the root to the space of the view.
		/// </summary>
		ITransformation<V, double> View { get; }

		/// <summary>
		/// Moves and scales the view so that it shows <paramref name="boundingBox"/> grown by the
		/// share <paramref name="padding"/> of its size, as <paramref name="mode"/> tells, for a
		/// view of width to height <paramref name="aspectRatio"/>.
		/// </summary>
		void Zoom(IBoundingBox<V> boundingBox, V padding, SizeModes3D mode, double aspectRatio);
	}

	/// <summary>
	/// The base of the cameras. The node's transformation maps the space of the view (looking
	/// along the negative third axis, the second axis up) to the space of its parent.
	/// </summary>
	public abstract class CameraNode<V> : SceneNode<V>, ICameraNode<V>
		where V : struct
	{
		public ITransformation<V, double> View => InverseGlobalTransformation;

		public abstract void Zoom(IBoundingBox<V> boundingBox, V padding, SizeModes3D mode, double aspectRatio);

		/// <summary>
		/// The half height of the view that shows a box of the half extents given along the
		/// axes of the view, as <paramref name="mode"/> tells.
		/// </summary>
		protected static double FittedHalfHeight(double halfWidth, double halfHeight, SizeModes3D mode, double aspectRatio)
		{
			if (aspectRatio <= 0.0 || double.IsNaN(aspectRatio))
			{
				aspectRatio = 1.0;
			}
			double byWidth = halfWidth / aspectRatio;
			bool width = (mode & SizeModes3D.Width) != 0;
			bool height = (mode & SizeModes3D.Height) != 0;
			if (width && !height)
			{
				return byWidth;
			}
			if (height && !width)
			{
				return halfHeight;
			}
			return (mode & SizeModes3D.Expand) != 0 ? System.Math.Min(byWidth, halfHeight) : System.Math.Max(byWidth, halfHeight);
		}
	}
}
