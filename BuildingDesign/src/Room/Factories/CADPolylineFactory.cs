/*
 * Reuses CADPolygonFactory's room geometry unchanged. It only swaps the display name, the Id and
 * the picking factory, so a CAD polyline is picked instead of a polygon.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using System.Collections.Generic;
using BuildingDesign.CAD;

namespace BuildingDesign.Room.Factories
{
	public class CADPolylineFactory : CADPolygonFactory
	{
		public CADPolylineFactory() : base(Properties.Resources.PolylineRoomFactoryName)
		{
		}

		public override string Id => "Room_CADPolylineFactory";

		protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
			=> new BuildingDesign.CAD.CADPolylineFactory(sceneManager);
	}
}
