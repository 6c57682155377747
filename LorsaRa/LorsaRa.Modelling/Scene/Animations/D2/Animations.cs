/*
 * Animates a node of the plane toward a target transformation. AnimationManager calls Update with
 * the time since the animation was added. When Update returns true, the manager drops the
 * animation and raises AnimationDone.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.Animations.D2
{
	/// <summary>
	/// Moves a node of the plane to a target transformation.
	/// </summary>
	public class SceneNodeTransformationAnimation : IObjectAnimation
	{
		readonly ISceneNode<Vector2> _node;

		public SceneNodeTransformationAnimation(ISceneNode<Vector2> node, MatrixD2 targetTransformation, double durationMilliseconds)
		{
			_node = node;
			// The start matrix is captured here, so any change made to the node before the first
			// Update is overwritten.
			TransformationAnimation = new ValueAnimation<MatrixD2>(node.Transformation.ToMatrixD2(), targetTransformation, durationMilliseconds, Interpolation.Interpolate);
		}

		public ValueAnimation<MatrixD2> TransformationAnimation { get; }

		public object AnimatedObject => _node;

		public bool Update(double elapsedMilliseconds)
		{
			_node.Transformation = TransformationAnimation.ValueAt(elapsedMilliseconds);
			return elapsedMilliseconds >= TransformationAnimation.Duration;
		}
	}
}
