using System;
using System.ComponentModel;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.Factories
{
	/// <summary>
	/// Makes scene nodes while it is enabled and hands them to the editor.
	/// </summary>
	public interface ISceneNodeFactory<V> : INotifyPropertyChanged
		where V : struct
	{
		string Name { get; }

		bool IsEnabled { get; set; }

		/// <summary>
		/// Puts a node made by the factory into the scene of the scene manager.
		/// </summary>
		Action<ISceneNode<V>, ISceneManager<V>> AddNodeToEditor { get; set; }

		/// <summary>
		/// Takes a node the factory gave up (cancelled) out of the scene.
		/// </summary>
		Action<ISceneNode<V>, ISceneManager<V>> RemoveNodeFromEditor { get; set; }

		/// <summary>
		/// The node cloned for each handle the factory shows on the corners of a node.
		/// </summary>
		ISceneNode<V> ManipulationNodeTemplate { get; set; }

		/// <summary>
		/// The node cloned for the handle of a point to be added on an edge.
		/// </summary>
		ISceneNode<V> EdgeMidPointTemplate { get; set; }

		bool Subscribe(ISceneViewerHost<V> observable);

		bool UnSubscribe(ISceneViewerHost<V> observable);
	}

	/// <summary>
	/// A factory of geometry nodes: the nodes get the material of <see cref="CreateMaterial"/>,
	/// and the factory edits the geometries of its kind through handles.
	/// </summary>
	public interface IGeometryNodeFactory<V> : ISceneNodeFactory<V>
		where V : struct
	{
		Func<IMaterial<V>> CreateMaterial { get; set; }

		/// <summary>
		/// Shows handles on the points of <paramref name="geometry"/> of <paramref name="node"/>;
		/// false when the geometry is not of the factory's kind.
		/// </summary>
		bool AddManipulationNodes(ISceneNode<V> node, IGeometry<V> geometry);
	}
}
