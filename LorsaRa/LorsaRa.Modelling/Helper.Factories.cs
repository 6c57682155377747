/*
 * Fills the activator table that AddXMLActivators passes in. It maps the full type name of each
 * working plane type, snapper settings type, node factory and dimension node to that type's nested
 * Activator. Each key comes from Type.ToString(), and the indexer assignment replaces any
 * activator already stored under that name instead of throwing.
 */
using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling
{
	public static partial class Helper
	{
		/// <summary>
		/// Registers the activators of the working planes, the snapper settings, the node factories
		/// and the dimensions.
		/// </summary>
		static void AddFactoriesActivators(IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(Scene.Nodes.D3.WorkingPlane).ToString()] = new Scene.Nodes.D3.WorkingPlane.Activator();
			activators[typeof(WorkingPlane.D3.Plane).ToString()] = new WorkingPlane.D3.Plane.Activator();
			activators[typeof(WorkingPlane.D3.Line).ToString()] = new WorkingPlane.D3.Line.Activator();
			activators[typeof(Scene.D3.SnapperSettings).ToString()] = new Scene.D3.SnapperSettings.Activator();
			// The closed generic's name includes its type argument, so this key is different from
			// the key of the D3 snapper settings above.
			activators[typeof(Scene.SnapperSettings<Vector3>).ToString()] = new Scene.SnapperSettings<Vector3>.Activator();
			activators[typeof(Scene.Nodes.Factories.D3.SceneNodeFactory).ToString()] = new Scene.Nodes.Factories.D3.SceneNodeFactory.Activator();
			activators[typeof(Scene.Nodes.Factories.D3.GridNodeFactory).ToString()] = new Scene.Nodes.Factories.D3.GridNodeFactory.Activator();
			activators[typeof(Scene.Nodes.Factories.D3.CircularNodeFactory).ToString()] = new Scene.Nodes.Factories.D3.CircularNodeFactory.Activator();
			activators[typeof(Scene.Nodes.Factories.D3.PolylineNodeFactory).ToString()] = new Scene.Nodes.Factories.D3.PolylineNodeFactory.Activator();
			activators[typeof(Scene.Nodes.Factories.D3.EllipseBorderNodeFactory).ToString()] = new Scene.Nodes.Factories.D3.EllipseBorderNodeFactory.Activator();
			// These are the node types that the dimension batches create, registered so they can
			// be read back from a document.
			activators[typeof(Dimensions.Dimension2).ToString()] = new Dimensions.Dimension2.Activator();
			activators[typeof(Dimensions.Dimension1WithoutLines).ToString()] = new Dimensions.Dimension1WithoutLines.Activator();
		}
	}
}
