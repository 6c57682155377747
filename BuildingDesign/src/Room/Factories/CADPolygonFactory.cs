/*
 * Builds a room from a polygon picked in a CAD drawing. The picking is delegated to the CAD-layer
 * polygon factory. The polygon is extruded by RoomHeight, and its placement comes from
 * InteractivePolygonFactory.ComputeRoomTransformation. The name-taking constructor lets subclasses
 * reuse this geometry logic under another display name.
 */
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using WWCad = WW.Cad;
using LorsaRa.Modelling.Scene.Factories;
using BuildingDesign.CAD;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.Room.Factories
{
	public class CADPolygonFactory : InteractiveFactory
	{
		public CADPolygonFactory()
			: base(Properties.Resources.PolygonRoomFactoryName, Properties.Resources.CADFactories)
		{
		}

		public CADPolygonFactory(string name)
			: base(name, Properties.Resources.CADFactories)
		{
		}

		public override string Id => "Room_CADPolygonFactory";

		protected override bool ApplyCADDrawingOffset => true;

		/// <summary>
		/// The room transformation is computed from the polygon's points alone. The incoming
		/// transformation is appended only when it is not null.
		/// </summary>
		protected override ExtrudedGeometryVector CreateRoomGeometry(IGeometry<Vector3> geometry, ITransformation<Vector3, double> transformation, out ITransformation<Vector3, double> roomTransformation)
		{
			var poly = geometry as Polygon;
			var roomTransf = InteractivePolygonFactory.ComputeRoomTransformation(poly.Points, null);
			roomTransformation = roomTransf.AppendIfNotNull(transformation);
			var room = new ExtrudedGeometryVector(poly, RoomHeight, false);
			room.Flip();
			return room;
		}

		/// <summary>
		/// The name is fully qualified because this class has the same simple name.
		/// </summary>
		protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories) => new BuildingDesign.CAD.CADPolygonFactory(sceneManager);
	}
}
