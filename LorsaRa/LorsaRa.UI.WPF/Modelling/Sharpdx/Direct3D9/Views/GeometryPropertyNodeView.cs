/*
 * Shows a scene node's mesh read from one of its dynamic properties, not from a fixed geometry.
 * The base gets no geometry; the constructor reads the property and initializes the geometry from
 * it. When the node reports that this property changed, the mesh is read again and the geometry
 * views are refreshed.
 */
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Views
{
	/// <summary>
	/// The view of a node that shows the mesh held in one of its dynamic properties.
	/// </summary>
	public class GeometryPropertyNodeView<V> : GeometryNodeView<V>
		where V : struct
	{
		public GeometryPropertyNodeView(ISceneNode<V> sceneNode, IMaterial<V> material, ISceneNodeViewer<V> sceneNodeViewer, ISceneViewer<V> sceneViewer, DynamicProperty geometryMeshProperty)
			: base(sceneNode, null, material, sceneNodeViewer, sceneViewer)
		{
			// Must be set before GetMesh, which reads it.
			GeometryMeshProperty = geometryMeshProperty;
			InitGeometry(GetMesh());
		}

		/// <summary>
		/// The property holding the mesh shown.
		/// </summary>
		public DynamicProperty GeometryMeshProperty { get; }

		IGeometry<V> GetMesh()
		{
			// Null when the property or node is missing, or the value is not an IGeometry<V>.
			return GeometryMeshProperty == null || SceneNode == null ? null : SceneNode.DP.GetValue(GeometryMeshProperty) as IGeometry<V>;
		}

		protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
		{
			// The base handles the change first; if it does, this view does nothing more.
			if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
			{
				return true;
			}
			if (GeometryMeshProperty != null && singlePropertyName == GeometryMeshProperty.Name)
			{
				InitGeometry(GetMesh());
				// Rebuilds the views after the new geometry is set.
				EnsureGeometryViews(true);
				return true;
			}
			return false;
		}
	}
}
