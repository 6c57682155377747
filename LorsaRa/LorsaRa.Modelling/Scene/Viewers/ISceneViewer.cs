using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// Shows the scene of a scene manager through a camera.
	/// </summary>
	public interface ISceneViewer<V>
		where V : struct
	{
		ISceneManager<V> SceneManager { get; }

		CameraNode<V> Camera { get; set; }

		/// <summary>
		/// From the space of the root to the viewport (the depth in the last coordinate).
		/// </summary>
		ITransformation<V, double> WorldToViewport { get; }

		ITransformation<V, double> ViewportToWorld { get; }
	}
}
