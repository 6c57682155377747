/*
 * A scene node whose polygon mesh is produced by a Roof placed over a base geometry node. It
 * subscribes to the roof's PropertyChanged and to the base geometry's MeshChanged, and both lead
 * to UpdateGeometry. UpdateGeometry clears and refills the mesh, cleans it, copies a
 * transformation from the base, and announces the change. Serialization stores references to both
 * sources, and the Activator rebuilds the node from them.
 */
using System;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;

namespace BuildingDesign.Roof
{
	public class RoofNode : GeometryNode<PolygonMesh>, ISerializable
	{
		#region Fields

		private IGeometryNode _baseNode;
		private Roof _roof;

		#endregion

		/// <summary>
		/// Hooks both change events but does not call UpdateGeometry, so the supplied geometry is
		/// kept as it is; the Activator relies on this.
		/// </summary>
		private RoofNode(Roof roof, IGeometryNode baseNode, PolygonMesh geometry, IMaterial<Vector3> material) : base(geometry, material)
		{
			_baseNode = baseNode;

			if (_baseNode?.Geometry is IMeshable meshable)
			{
				meshable.MeshChanged += OnBaseNodeMeshChanged;
			}

			_roof = roof;

			if (_roof != null)
			{
				_roof.PropertyChanged += OnRoofPropertyChanged;
			}
		}

		#region Constructors

		/// <summary>
		/// Starts from an empty mesh and fills it immediately, which requires roof and baseNode to
		/// be non-null.
		/// </summary>
		public RoofNode(Roof roof, IGeometryNode baseNode, IMaterial<Vector3> material = null) :
			this(roof, baseNode, CreatePolygonMesh(), material)
		{
			UpdateGeometry();
		}

		#endregion

		/// <summary>
		/// The roof that defines the shape of the laid roof.
		/// </summary>
		public Roof Roof
		{
			get => _roof;

			set
			{
				if (_roof == value)
				{
					return;
				}

				// Null is checked only after the equality test; assigning the current roof again
				// does nothing.
				ValidationHelper.ValidateNonNullArgument(value, nameof(Roof));

				if (_roof != null)
				{
					_roof.PropertyChanged -= OnRoofPropertyChanged;
				}

				_roof = value;
				_roof.PropertyChanged += OnRoofPropertyChanged;
				UpdateGeometry();
			}
		}

		/// <summary>
		/// The base node which defines the area of the roof and the height of its actual postion.
		/// </summary>
		public IGeometryNode BaseNode
		{
			get => _baseNode;

			set
			{
				if (value == _baseNode)
				{
					return;
				}

				ValidationHelper.ValidateNonNullArgument(value, nameof(BaseNode));

				if (_baseNode?.Geometry is IMeshable meshable)
				{
					meshable.MeshChanged -= OnBaseNodeMeshChanged;
				}

				// The MeshChanged subscription moves from the old base geometry to the new one, so
				// only the current base triggers a rebuild.
				if (value?.Geometry is IMeshable)
				{
					(value.Geometry as IMeshable).MeshChanged += OnBaseNodeMeshChanged;
				}

				_baseNode = value;
				UpdateGeometry();
			}
		}

		/// <inheritdoc />
		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(BaseNode, nameof(BaseNode));
			data.AddReferenceType(Roof, nameof(Roof));
		}

		/// <summary>
		/// Runs on construction, on a roof or base change, and on each roof property or base mesh
		/// event. The offset from GetHeightOffset is passed to Roof.Mesh.
		/// </summary>
		public void UpdateGeometry()
		{
			Geometry.Clear();
			// The bottom level of the roof for getting a low hight and not interfering with the building to which it might be bound.
			if (!Roof.Mesh(Geometry, BaseNode, false, Roof.GetHeightOffset(this)))
			{
				// When Mesh reports failure, the node gets a fresh empty mesh instead of the
				// cleared one.
				Geometry = CreatePolygonMesh();
			}
			else
			{
				Roof.OptimizeAndFixMesh(Geometry, new Tolerances(1e-6, 1e-6, 0));

				// A base with the same parent shares its transformation directly; otherwise the
				// base's transformation relative to its "Building" semantic parent is used.
				if (BaseNode.Parent == Parent)
				{
					Transformation = BaseNode.Transformation;
				}
				else
				{
					var building = ((BaseNode.FindSemanticParent("Building")));
					Transformation = BaseNode.Transformation(building);
				}
			}

			Geometry.NotifyMeshChanged();
		}

		public static new PolygonMesh CreatePolygonMesh()
		{
			return BuildingDesign.Project.Helper.DefaultMeshParameters.CreatePolygonMesh(0, 0);
		}

		/// <inheritdoc />
		protected override object DoClone(object context)
		{
			// The clone gets its own copy of the roof, so editing one roof does not rebuild the
			// other node. The clone's handlers are attached to that copy and to whatever base node
			// the base clone left it.
			var clone = base.DoClone(context) as RoofNode;
			clone._roof = this.Roof.Clone() as Roof;
			clone._roof.PropertyChanged += clone.OnRoofPropertyChanged;
			if (clone._baseNode?.Geometry is IMeshable meshable)
			{
				meshable.MeshChanged += clone.OnBaseNodeMeshChanged;
			}
			return clone;
		}

		/// <summary>
		/// Updates the roof geometry if properties are changing.
		/// </summary>
		private void OnRoofPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			UpdateGeometry();
		}

		/// <summary>
		/// Same as <see cref="IGeometryNode.Geometry"/> <see cref="IMeshable.MeshChanged"/>
		/// </summary>
		private void OnBaseNodeMeshChanged(object sender, EventArgs e)
		{
			UpdateGeometry();
		}

		public class Activator : GeometryNode<PolygonMesh>.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				// Roof and BaseNode are read as already-resolved references, so this cast code
				// assumes both are present.
				var roof = (Roof)data.GetPropertyValue("Roof");
				var baseNode = (IGeometryNode)data.GetPropertyValue("BaseNode");

				// HOTFIX because point constructed roofs do not have a max height set
				if (data.Reader.Version < 58 && !double.IsPositiveInfinity(roof.MaxHeight))
				{
					// For files whose reader version is below 58 and whose roof has a finite
					// MaxHeight, the base bounding box's top X2 is added. For example, a MaxHeight
					// of 2 over a box reaching 3 becomes 5.
					var boundingBox = (baseNode.Geometry as IHaveBoundingRegion<Vector3>).BoundingBox;
					if (boundingBox != null)
					{
						roof.MaxHeight += boundingBox.MaxCorner.X2;
					}
				}
				// The stored Geometry and Material are passed through, defaulting to null. The
				// private constructor keeps that mesh without regenerating it here.
				return new RoofNode(roof, baseNode,
				data.GetPropertyValue("Geometry", (PolygonMesh)null),
				data.GetPropertyValue("Material", (IMaterial<Vector3>)null));
			}
		}
	}
}
