using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// The manager of a scene of the space.
	/// </summary>
	public class SceneManager : SceneManager<Vector3>
	{
		protected override BoundingVolumeHierarchy<ISceneNode<Vector3>, Vector3> CreateBoundingVolumeHierarchy(IList<ISceneNode<Vector3>> nodes, IList<PointTuple<Vector3>> boxes)
		{
			return new LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingVolumeHierarchy<ISceneNode<Vector3>>(nodes, boxes);
		}
	}
}
