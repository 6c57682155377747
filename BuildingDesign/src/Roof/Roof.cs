/*
 * Defines the abstract roof shape that fills a polygon mesh above a base scene node, along with
 * static geometry helpers used while building that mesh. MaxHeight is the only stored property;
 * the nested Activator and Serialize write and read it. GetHeightOffset finds how high the base
 * sits. BaseGeometry and BasePolygon extract the upward-facing outline of the base. Subclasses use
 * TransformAndPrepareMesh to place their result, and OptimizeAndFixMesh cleans up the finished
 * mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;

namespace BuildingDesign.Roof
{
	public abstract class Roof : NotifyPropertyChange, ISerializable
	{
		#region IProperty definitions

		/// <summary>
		/// Registers MaxHeight as a property definition of Roof; the static constructor attaches
		/// its unit, step and validation rule to this definition's Metadata.
		/// </summary>
		public static readonly IProperty MaxHeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Roof>(nameof(MaxHeight), true, false, new ResourceValue<string>("Height"));

		#endregion

		#region Fields

		private double _maxHeight;

		/// <summary>
		/// Meshing parameters shared by every BasePolygon call, built once in the static
		/// constructor.
		/// </summary>
		private static SurfaceMeshParameters<Vector3> _roofMeshParameters;

		#endregion

		#region Static methods

		static Roof()
		{
			Metadata.Quality[MaxHeightProperty.Metadata] = Base.Meter;
			Metadata.StepChange[MaxHeightProperty.Metadata] = 0.25;
			LorsaRa.Common.WPF.Metadata.ValidationRule[MaxHeightProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			double length = 1;
			_roofMeshParameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(length), new UniformParametricSurfaceMesher(length, false), 100);
		}

		#endregion

		/// <summary>
		/// The default constructor.
		/// </summary>
		public Roof()
		{
			// Positive infinity means no height limit; FillProperties falls back to the same value
			// when a file stores none.
			_maxHeight = double.PositiveInfinity;
		}

		/// <summary>
		/// The maximum hight of the roof is calculated from its base elevation. The default value is unbounded.
		/// </summary>
		public double MaxHeight
		{
			get => _maxHeight;

			// RoofNode subscribes to PropertyChanged, so a change announced here makes each
			// subscribed node rebuild its mesh.
			set => SetValue(nameof(MaxHeight), _maxHeight != value, value, ref _maxHeight);
		}

		/// <summary>
		/// Creates the roof surface above the given base node into the mesh.
		/// </summary>
		public abstract bool Mesh(PolygonMesh mesh, ISceneNode<Vector3> baseNode, bool isCeiling, double heightOffset);

		/// <inheritdoc />
		public virtual void Serialize(ISerializationData data)
		{
			data.AddValueType(MaxHeight, nameof(MaxHeight));
		}

		public abstract class Activator : IObjectActivator
		{
			#region IObjectActivator members

			public abstract object CreateObject(IDeserializationData data);

			public bool CanFillProperties => true;

			/// <summary>
			/// Writes the field directly instead of going through MaxHeight, so filling a
			/// deserialized object raises no PropertyChanged.
			/// </summary>
			public virtual void FillProperties(IDeserializationData data, object item)
			{
				(item as Roof)._maxHeight = data.GetPropertyValue(nameof(MaxHeight), double.PositiveInfinity);
			}

			#endregion
		}

		#region Static methods
		/// <summary>
		/// Adds the X2 component of the origin under two transforms: the base node's parent
		/// relative to its "Area" semantic parent, and the roof node's own transformation. For
		/// example, a parent 3 above the area plus a roof transformation of 0.5 gives 3.5. A null
		/// node, or a transform that is missing, contributes 0.
		/// </summary>
		public static double GetHeightOffset(RoofNode roofNode)
		{
			if (roofNode == null)
			{
				return 0;
			}

			var building = roofNode.BaseNode.FindSemanticParent("Area");
			double offset = 0;

			var baseTransformToBuilding = roofNode.BaseNode.Parent?.Transformation(building);

			if (baseTransformToBuilding != null)
			{
				offset += baseTransformToBuilding.TransformPoint(Vector3.Zero).X2;
			}

			if (roofNode.Transformation != null)
			{
				offset += roofNode.Transformation.TransformPoint(Vector3.Zero).X2;
			}

			return offset;
		}

		/// <summary>
		/// Returns null for any node that is neither an IGeometryNode nor an ExplodedSolidNode.
		/// </summary>
		public static IGeometry<Vector3> BaseGeometry(ISceneNode<Vector3> sceneNode)
		{
			if (sceneNode is IGeometryNode)
			{
				return (sceneNode as IGeometryNode).Geometry;
			}
			if (sceneNode is ExplodedSolidNode)
			{
				return (sceneNode as ExplodedSolidNode).Geometry;
			}

			return null;
		}

		/// <summary>
		/// Meshes only the part of the base that faces +E2 into a throwaway mesh: the top of an
		/// extrusion, the cuboid face, a planar surface, or the faces of a polygon mesh. The 0.99
		/// dot-product test accepts normals within about 8 degrees of E2. Any other geometry type
		/// throws NotSupportedException.
		/// </summary>
		public static Polygon BasePolygon(IGeometry<Vector3> baseGeometry)
		{
			var meshForComputation = new PolygonMesh(new List<Vector3>(), new List<IndexPolygon>());
			if (baseGeometry is ExtrudedGeometryVector)
			{
				(baseGeometry as ExtrudedGeometryVector).Top.Mesh(meshForComputation, _roofMeshParameters);
			}
			else if (baseGeometry is Cuboid)
			{
				(baseGeometry as IGeometryWithSurfaceBorder).Border.OfType<Rectangle>().FirstOrDefault(r => r.PlaneNormal.DotProduct(Vector3.E2) > 0.99)
				.Mesh(meshForComputation, _roofMeshParameters);
			}
			else if (baseGeometry is IPlanarGeometry)
			{
				(baseGeometry as ISurface<Vector3>).Mesh(meshForComputation, _roofMeshParameters);
			}
			else if (baseGeometry is PolygonMesh)
			{
				var baseMesh = baseGeometry as PolygonMesh;
				for (var id = 0; id < baseMesh.ChildrenCount; ++id)
				{
					var poly = baseMesh.CreateGeometry(id);
					if (poly.PlaneNormal.DotProduct(Vector3.E2) > 0.99)
					{
						poly.Mesh(meshForComputation, _roofMeshParameters);
					}
				}
			}
			else
			{
				throw new NotSupportedException();
			}

			// If nothing facing upward was meshed, there is no outline, and the method returns
			// null.
			if (meshForComputation.ChildrenIndexes.Count < 1)
			{
				return null;
			}

			// Only the first polygon restored from the temporary mesh is used, so any further
			// separate upward-facing regions are ignored.
			var baseTriangles = new[] { meshForComputation.ChildrenIndexes.RestorePolygon().First() };
			var basePolygonPoints = new List<Vector3>();

			// Colinear points are removed before the points are copied, so the returned polygon
			// keeps only its corner vertices.
			PolygonMesh.RemoveColinearEdges(meshForComputation.Points, baseTriangles, true);

			baseTriangles[0].GetValues(meshForComputation.Points, basePolygonPoints);
			return new Polygon(new NotifyChangeList<Vector3>(basePolygonPoints));
		}

		/// <summary>
		/// A null mesh is ignored. Otherwise the mesh is optimized and colinear edges are removed.
		/// The loop below then repeats until RemoveUnnecessaryEdges reports no change, and invalid
		/// parts are removed last.
		/// </summary>
		public static void OptimizeAndFixMesh(PolygonMesh roofMesh, Tolerances tolerance)
		{
			if (roofMesh == null)
			{
				return;
			}

			var meshOptimizationParameters = new MeshOptimizationParameters(true, true, tolerance);
			roofMesh.Optimize(meshOptimizationParameters);
			roofMesh.RemoveColinearEdges();

			// As a do-while, this runs optimization at least twice; each removal of unnecessary
			// edges can expose new merges or colinear edges.
			do
			{
				roofMesh.Optimize(meshOptimizationParameters);
				roofMesh.RemoveColinearEdges();
			}
			while (PolygonMesh.RemoveUnnecessaryEdges(roofMesh.ChildrenIndexes));

			roofMesh.RemoveInvalidParts();
		}
		#endregion

		/// <summary>
		/// Translates the mesh by offset, then gives each polygon its own points before computing
		/// normals, so normals reflect the moved geometry and are not averaged across neighbouring
		/// polygons.
		/// </summary>
		protected static void TransformAndPrepareMesh(PolygonMesh mesh, ISceneNode<Vector3> baseNode, bool isCeiling, Vector3 offset)
		{
			var transformation = MatrixD3.Translation(offset);
			mesh.TransformAndApplyWithoutNotification(transformation);
			mesh.EnsurePointsAreNotSharedAcrossPolygons();
			mesh.ComputeNormals();
		}
	}
}
