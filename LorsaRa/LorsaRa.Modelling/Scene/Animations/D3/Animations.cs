/*
 * Animations of nodes and cameras in space. Each one reads its start values when it is built and
 * eases them toward the target through ValueAnimation, writing the result into the node on every
 * Update. AnimationManager drives Update with the milliseconds since the animation was added.
 * Adding a new animation for the same node or camera stops the older one, and an animation is
 * removed once its Update returns true.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

namespace LorsaRa.Modelling.Scene.Animations.D3
{
	/// <summary>
	/// Moves a node of the space to a target transformation.
	/// </summary>
	public class SceneNodeTransformationAnimation : IObjectAnimation
	{
		readonly ISceneNode<Vector3> _node;

		public SceneNodeTransformationAnimation(ISceneNode<Vector3> node, MatrixD3 targetTransformation, double durationMilliseconds)
		{
			_node = node;
			// The rotation part goes along the shortest arc because Slerp flips the sign of the
			// target quaternion when their dot product is negative. For example, a target turned
			// 270° about an axis is reached by turning 90° the other way.
			TransformationAnimation = new ValueAnimation<MatrixD3>(node.Transformation.ToMatrixD3(), targetTransformation, durationMilliseconds, Interpolation.Interpolate);
		}

		public ValueAnimation<MatrixD3> TransformationAnimation { get; }

		public object AnimatedObject => _node;

		/// <summary>
		/// This changes the start and target but not the clock that AnimationManager keeps. The new
		/// path is therefore followed from the current elapsed time, not from zero. If that time is
		/// already past the duration, the node jumps straight to the target.
		/// </summary>
		public void Reset(MatrixD3 startTransformation, MatrixD3 targetTransformation)
		{
			TransformationAnimation.Reset(startTransformation, targetTransformation);
		}

		public bool Update(double elapsedMilliseconds)
		{
			_node.Transformation = TransformationAnimation.ValueAt(elapsedMilliseconds);
			return elapsedMilliseconds >= TransformationAnimation.Duration;
		}
	}

	/// <summary>
	/// Moves a camera with perspective to the place and angle of another.
	/// </summary>
	public class PerspectiveCameraAnimation : IObjectAnimation
	{
		readonly PerspectiveCameraNode _camera;
		readonly ValueAnimation<MatrixD3> _transformation;
		readonly ValueAnimation<double> _fieldOfView;

		public PerspectiveCameraAnimation(PerspectiveCameraNode camera, PerspectiveCameraNode target, double durationMilliseconds)
		{
			_camera = camera;
			// The target camera's values are read once, here. Moving the target camera later does
			// not change the path.
			_transformation = new ValueAnimation<MatrixD3>(camera.Transformation.ToMatrixD3(), target.Transformation.ToMatrixD3(), durationMilliseconds, Interpolation.Interpolate);
			_fieldOfView = new ValueAnimation<double>(camera.FieldOfView, target.FieldOfView, durationMilliseconds, Interpolation.Interpolate);
		}

		public object AnimatedObject => _camera;

		public bool Update(double elapsedMilliseconds)
		{
			_camera.Transformation = _transformation.ValueAt(elapsedMilliseconds);
			// The field of view eases on the same curve and over the same duration as the matrix,
			// so both arrive together.
			_camera.FieldOfView = _fieldOfView.ValueAt(elapsedMilliseconds);
			// Only the matrix's duration decides when the animation is done. Because both values
			// share that duration, the last call has already set each of them to its target.
			return elapsedMilliseconds >= _transformation.Duration;
		}
	}

	/// <summary>
	/// Moves a camera without perspective to the place, angle and width of another.
	/// </summary>
	public class OrthographicCameraAnimation : IObjectAnimation
	{
		readonly OrthographicCameraNode _camera;
		readonly ValueAnimation<MatrixD3> _transformation;
		readonly ValueAnimation<double> _width;

		public OrthographicCameraAnimation(OrthographicCameraNode camera, OrthographicCameraNode target, double durationMilliseconds)
		{
			_camera = camera;
			_transformation = new ValueAnimation<MatrixD3>(camera.Transformation.ToMatrixD3(), target.Transformation.ToMatrixD3(), durationMilliseconds, Interpolation.Interpolate);
			// The width eases like the field of view above. At half the duration the eased t is
			// 0.25 × (3 − 1) = 0.5, so widths 10 and 20 give 15.
			_width = new ValueAnimation<double>(camera.Width, target.Width, durationMilliseconds, Interpolation.Interpolate);
		}

		public object AnimatedObject => _camera;

		public bool Update(double elapsedMilliseconds)
		{
			_camera.Transformation = _transformation.ValueAt(elapsedMilliseconds);
			_camera.Width = _width.ValueAt(elapsedMilliseconds);
			return elapsedMilliseconds >= _transformation.Duration;
		}
	}
}
