/*
 * Turns an extruded solid into child surface nodes: the top face becomes a ceiling, each side a
 * wall and the bottom a floor, each stored as a generated geometry node with its own
 * transformation and semantic. ExplodeToSurfaces rebuilds these children on construction, when
 * cloned, when the mesh of the geometry changes and when IsEnabled changes. It keeps matching old
 * children rather than replacing them, so their material and children survive. Old nodes are
 * matched to new faces first by equal transformation, then by equal world normal plus two shared
 * corners. The Exploded event fires after each rebuild that runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using Polygon = LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon;
using Rectangle = LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;
using Helpers = LorsaRa.Modelling.Scene.Nodes.Helper;
using BuildingDesign.Project;

namespace BuildingDesign
{
    public partial class ExplodedSolidNode : SceneNode<Vector3>
    {
        /// <summary>
        /// Property descriptors for the solid's geometry and material, registered once for the type
        /// in the static constructor.
        /// </summary>
        public static readonly IProperty GeometryProperty;
        public static readonly IProperty MaterialProperty;

        static ExplodedSolidNode()
        {
            GeometryProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ExplodedSolidNode>("Geometry", false, true, new ResourceValue<string>("Geometry"));
            MaterialProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ExplodedSolidNode>("Material", false, true, new ResourceValue<string>("Material"));
        }

        /// <summary>
        /// The subscription to MeshChanged always follows this field: the Geometry setter, DoClone
        /// and the Activator each subscribe the new value so that mesh edits re-explode the node.
        /// </summary>
        private IModellingGeometry<Vector3> _geometry;
        private IMaterial<Vector3> _material;

        /// <summary>
        /// Raised at the end of ExplodeToSurfaces, after the suppression scope has been disposed,
        /// and not raised when the node is not enabled in the structure.
        /// </summary>
        public EventHandler Exploded;

        public IModellingGeometry<Vector3> Geometry
        {
            get => _geometry;
            // Rejects null, then lets SetValue swap the field only when the value differs, moving
            // the MeshChanged handler from the old geometry to the new one.
            private set
            {
                ValidationHelper.ValidateNonNullArgument(value, "Geometry");
                SetValue(
                    "Geometry",
                    value != _geometry, value, _geometry,
                    v =>
                    {
                        if (_geometry is IMeshable geometryObject)
                            geometryObject.MeshChanged -= OnGeometryMeshChanged;
                        _geometry = v;
                        (_geometry as IMeshable).MeshChanged += OnGeometryMeshChanged;
                    });
            }
        }

        public IMaterial<Vector3> Material
        {
            get => _material;
        }

        /// <summary>
        /// The children marked as generated that are geometry nodes; CreateSurfaceNode marks every
        /// node it makes, so these are exactly the surfaces from earlier explosions plus any other
        /// generated geometry children.
        /// </summary>
        public IEnumerable<IGeometryNode<Vector3>> ExplodedNodes
        {
            get
            {
                return Children
                    .Where(n => Helpers.IsGenerated(n))
                    .OfType<IGeometryNode<Vector3>>();
            }
        }

        /// <summary>
        /// Used by the Activator; leaves geometry and material unset and runs no explosion.
        /// </summary>
        protected ExplodedSolidNode()
        {
        }

        /// <summary>
        /// Geometry is set before the material, and the material is set before ExplodeToSurfaces
        /// because new surface nodes take Material as their default.
        /// </summary>
        public ExplodedSolidNode(ExtrudedGeometryVector geometry, IMaterial<Vector3> material)
        {
            Geometry = geometry;
            ValidationHelper.ValidateNonNullArgument(material, "material");
            _material = material;

            ExplodeToSurfaces();
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.Add(_geometry, "Geometry", SerializationType.Child);
            data.Add(_material, "Material", SerializationType.Child);
        }

        /// <summary>
        /// Grows the box by the solid geometry only, mapped through the given transformation.
        /// </summary>
        public override void GrowBoundingBoxByThisNode(ref Vector3 minCorner, ref Vector3 maxCorner,
            ITransformation<Vector3, double> transformation)
        {
            Geometry.GrowBoundingBox(ref minCorner, ref maxCorner, transformation);
        }

        public override OrientedBoundingBox<Vector3> CreateOrientedBoundingBoxOfThisNode(
            ITransformation<Vector3, double> transformation)
        {
            return Geometry.CreateOrientedBoundingBox(transformation);
        }

        /// <summary>
        /// Returns the same box as CreateOrientedBoundingBoxOfThisNode, so the node's oriented box
        /// comes from the solid and not from its generated children.
        /// </summary>
        public override OrientedBoundingBox<Vector3> CreateOrientedBoundingBox(
            ITransformation<Vector3, double> transformation)
        {
            return Geometry.CreateOrientedBoundingBox(transformation);
        }

        /// <summary>
        /// Removes all subnodes and recreate them.
        /// </summary>
        public void ExplodeToSurfaces()
        {
            // A node not enabled in the structure keeps its current children unchanged and raises
            // no Exploded event.
            if (!IsEnabledInStructure)
                return;

            // All child edits below happen inside the scope returned by
            // SuppressCurrentActionStack.
            using (BuildingDesignInitialization.SuppressCurrentActionStack())
            {
                var oldNodes =
                    ExplodedNodes
                        .ToArray();

                // Sorts the old nodes by a key array: ceilings get index minus 100000 and floors
                // index plus 100000, so for example a ceiling at 0, walls at 1 to 4 and a floor at
                // 5 sort as ceiling, walls, floor, the same order GetExplodedGeometries produces.
                Array.Sort(oldNodes.Select(n =>
                            {
                                var s = Project.Helper.Semantic(n);
                                if (s == "Ceiling")
                                {
                                    // Ceilings are sorted before all other surfaces.
                                    return -100000 + n.Value(Helper.ExplodedNodeIndexProperty);
                                }

                                if (s == "Floor")
                                {
                                    // Floors are sorted after all other surfaces.
                                    return 100000 + n.Value(Helper.ExplodedNodeIndexProperty);
                                }

                                return n.Value(Helper.ExplodedNodeIndexProperty);
                            })
                            .ToArray(),
                    oldNodes);

                var oldNodesList = oldNodes.ToList();
                var newNodes = new List<IGeometryNode<Vector3>>(oldNodesList.Count);
                // Only newly created nodes are put on the walls layer; reused nodes keep their
                // layer.
                var layer = Project.Project.GetLayerFromCurrentProject(Project.Project.WallsLayerId);
                var currentNodeIndex = 0;

                var geometries = new List<ISurface<Vector3>>();
                var semantics = new List<string>();
                // Fills geometries and semantics in parallel, so index i of each list and of
                // transformations always refers to the same face.
                GetExplodedGeometries(geometries, semantics, true, oldNodesList);
                var transformations = new ITransformation<Vector3, double>[geometries.Count];

                // Moves each face into local coordinates and keeps the local-to-world
                // transformation; a null placeholder is added per Rectangle or Polygon, and every
                // real node is later inserted ahead of these, so the nulls end up at the tail and
                // are skipped when children are placed.
                for (var i = 0; i < geometries.Count; i++)
                {
                    var geometry = geometries[i];

                    if (geometry is Rectangle)
                    {
                        var rectangle = geometry as Rectangle;
                        transformations[i] = rectangle.Transformation;
                        // The rectangle's own transformation becomes the node transformation, so
                        // it is cleared on the geometry to avoid applying it twice.
                        rectangle.Transformation = null;
                        newNodes.Add(null);
                        continue;
                    }

                    if (geometry is Polygon)
                    {
                        var polygon = geometry as Polygon;
                        transformations[i] = CreatePolygonTransformation(polygon);
                        // Applying the inverse puts the polygon's first point at the local origin
                        // with its normal on the local Z axis.
                        polygon.Transform(transformations[i].Inverse);
                        newNodes.Add(null);
                    }
                }

                // Reorder the wall geometries created by GetExplodedGeometries to match the order of the corners of the extruded base
                SortGeometries(geometries, semantics, transformations);

                // currentNodeIndex advances once on every pass, so it always equals geometryIndex
                // here.
                for (var geometryIndex = 0; geometryIndex < geometries.Count; geometryIndex++)
                {
                    var oldNode = FindOldNode(geometries, semantics, transformations, currentNodeIndex, oldNodesList);

                    // An old node already claimed by an earlier face cannot be reused a second
                    // time; that face gets a new node instead.
                    if (oldNode != null && !newNodes.Contains(oldNode))
                    {
                        // With the base TryUpdateOldNode this succeeds for any non-null node, so a
                        // matched node keeps its identity, material and children.
                        if (TryUpdateOldNode(geometries, transformations, semantics, currentNodeIndex, oldNode))
                        {
                            newNodes.Insert(currentNodeIndex, oldNode);
                            currentNodeIndex++;

                            continue;
                        }
                    }
                    
                    var node = CreateSurfaceNode(geometries, transformations, semantics, geometryIndex, Material);

                    // When the match was already taken, the new node still copies that node's
                    // material.
                    if (oldNode != null && newNodes.Contains(oldNode))
                    {
                        node.Material = oldNode.Material.CloneOrDefault();
                    }
                    else if (oldNode == null)
                    {
                        // With no match, a material is taken from an old node looked up by the
                        // same semantic, else a default illumination material is chosen for walls,
                        // floors and ceilings.
                        oldNode = Project.Helper.FindSemanticNodeAtIndex(oldNodesList, 0, semantics[geometryIndex]);
                        if (oldNode?.Material != null)
                            node.Material = oldNode?.Material.CloneOrDefault();
                        else if (semantics[geometryIndex] == "Wall")
                            node.Material = Project.Helper.CreateIlluminationMaterial(Helper.WallsMaterialProperty);
                        else if (semantics[geometryIndex] == "Floor")
                            node.Material = Project.Helper.CreateIlluminationMaterial(Helper.FloorMaterialProperty);
                        else if (semantics[geometryIndex] == "Ceiling")
                            node.Material = Project.Helper.CreateIlluminationMaterial(Helper.CeilingMaterialProperty);
                    }
                    else
                    {
                        // Reached only when an override of TryUpdateOldNode declines the match;
                        // the new node then takes the old node's material and children.
                        UpdateFromOldNode(node, oldNode);
                    }

                    node.Layer = layer;
                    newNodes.Insert(currentNodeIndex, node);
                    currentNodeIndex++;
                }

                // Remove all nodes not from newNodes
                oldNodesList.Remove(n => newNodes.Contains(n));
                // After removing the reused nodes from the list, only old nodes with no matching
                // face are removed from Children.
                Children.Remove(oldNodesList);

                // Places each new node at index i in Children, inserting it if absent and moving
                // it if it sits elsewhere, so generated surfaces lead the child list in ceiling,
                // wall, floor order.
                for (var i = 0; i < newNodes.Count; i++)
                {
                    var newNode = newNodes[i];
                    if (TypeHelper.IsNull(newNode))
                        continue;

                    var currentChildIndex = Children.IndexOf(newNodes[i]);

                    if (currentChildIndex < 0)
                    {
                        if (i < Children.Count)
                            Children.Insert(i, newNode);
                        else
                            Children.Add(newNode);
                    }
                    else if (currentChildIndex != i)
                    {
                        Children.Move(currentChildIndex, i);
                    }
                }
            }

            Exploded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds a local-to-world matrix whose rows are the local X, Y and Z axes and the origin;
        /// fewer than three points give the identity.
        /// </summary>
        public static MatrixD3 CreatePolygonTransformation(Polygon polygon)
        {
            if (polygon == null || polygon.Points.Count < 3)
                return MatrixD3.Identity;

            Vector3 rxAxis, ryAxis, rzAxis, offset;

            var normal = polygon.PlaneNormal;

            // Faces within 0.1 degree of vertical normal use world X as local X; local Z then
            // points along the normal, E2 for an upward face and the negated E2 for a downward
            // one.
            if (IsTopOrBottom(normal))
            {
                rxAxis = Vector3.E1;

                if (Math.Sign(normal.X2) > 0)
                {
                    rzAxis = Vector3.E3Negated;
                    ryAxis = Vector3.E2;
                }
                else
                {
                    rzAxis = Vector3.E3;
                    ryAxis = Vector3.E2Negated;
                }
            }
            else
            {
                rxAxis = Vector3.Zero;

                // For a side face, local X is the first edge whose direction is axis-aligned with
                // no vertical part, so it runs along the floor line.
                for (var i = 0; i < polygon.Points.Count; i++)
                {
                    var j = i == polygon.Points.Count - 1 ? 0 : i + 1;
                    var vector = polygon.Points[j] - polygon.Points[i];
                    var normalized = vector.Normalized;
                    if (normalized.IsAxisAligned() && normalized.X2.Equal0Safe())
                    {
                        rxAxis = normalized;
                        break;
                    }
                }

                // When no edge qualifies, the first edge's direction is used instead.
                if (rxAxis.IsZero)
                {
                    var vector = polygon.Points[1] - polygon.Points[0];
                    rxAxis = vector.Normalized;
                }

                // Example: normal E3 with local X along E1 gives E1 crossed with the negated E3,
                // which is E2, so local Y points up and local Z along the normal.
                var cross = rxAxis.CrossProduct(normal.Negated);
                rzAxis = cross.Normalized;
                ryAxis = normal;
            }

            offset = polygon.Points[0];

            // Row 2 holds the value named rzAxis and row 3 holds ryAxis, so local Y maps to rzAxis
            // and local Z to the face normal.
            return new MatrixD3
            {
                R1 = new Vector4(rxAxis, 0),
                R2 = new Vector4(rzAxis, 0),
                R3 = new Vector4(ryAxis, 0),
                R4 = new Vector4(offset, 1)
            };
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Toggling IsEnabled rebuilds the surfaces; ExplodeToSurfaces itself decides from
            // IsEnabledInStructure whether anything happens.
            if (propertyName == "IsEnabled")
                ExplodeToSurfaces();
        }

        /// <summary>
        /// Adds the faces of the solid to <paramref name="buffer"/> with their semantics: the top as
        /// the ceiling, then the sides as walls, then the bottom as the floor. The faces are new
        /// surfaces made from the geometry, so <paramref name="clone"/> asks for nothing more here.
        /// </summary>
        protected virtual void GetExplodedGeometries(List<ISurface<Vector3>> buffer, List<string> semantics, bool clone, List<IGeometryNode<Vector3>> oldNodes)
        {
            // Any geometry other than an ExtrudedGeometryVector yields no faces, so
            // ExplodeToSurfaces then removes all old generated surfaces.
            if (Geometry is not ExtrudedGeometryVector extruded)
                return;

            // Border gives the bottom, the top and then the sides.
            var faces = extruded.Border.ToList();
            if (faces.Count < 2)
                return;

            // Example: a four-sided extrusion with six faces yields the ceiling from index 1,
            // walls from indices 2 to 5 and the floor from index 0.
            buffer.Add(faces[1]);
            semantics.Add("Ceiling");
            for (var i = 2; i < faces.Count; i++)
            {
                buffer.Add(faces[i]);
                semantics.Add("Wall");
            }
            buffer.Add(faces[0]);
            semantics.Add("Floor");
        }

        protected virtual IGeometryNode<Vector3> CreateSurfaceNode(IList<ISurface<Vector3>> geometries, IList<ITransformation<Vector3, double>> transformations,
            IList<string> semantics, int index, IMaterial<Vector3> material)
        {
            // The node gets a clone of the face, so the lists used while exploding stay separate
            // from the node's geometry.
            var node = Helpers.Node3D(geometries[index].Clone() as IGeometry, material);
            node.Transformation = transformations[index];
            Helpers.SetIsGenerated(node, true);
            // This index is the sort key used for old nodes in the next ExplodeToSurfaces.
            node.SetValue(Helper.ExplodedNodeIndexProperty, index);
            node.SetValueFast(Project.Helper.SemanticProperty, semantics[index]);

            return node;
        }

        protected virtual IGeometryNode<Vector3> FindOldNode(IList<ISurface<Vector3>> geometries, IList<string> semantics,
            IList<ITransformation<Vector3, double>> transformations, int index, IList<IGeometryNode<Vector3>> oldNodes)
        {
            if (oldNodes.Count == 0)
                return null;

            // The first test accepts an old node whose transformation equals this face's within
            // 1e-6 per entry.
            var transformation = transformations[index].ToMatrixD3();

            for (int i = 0; i < oldNodes.Count; i++)
            {
                var oldTransformation = oldNodes[i].Transformation.ToMatrixD3();
                if (transformation.Equals(oldTransformation, 1.0e-6))
                    return oldNodes[i];
            }

            // Without border corners the geometric test cannot run, so no node is matched.
            var cornerArray = (geometries[index] as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;
            if (cornerArray.IsNullOrEmpty())
                return null;

            // The face's corners are moved to world space before their Newell normal is taken, so
            // they compare with the old nodes' world corners.
            transformation.TransformPoints(cornerArray);
            var normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(cornerArray);

            for (int i = 0; i < oldNodes.Count; i++)
            {
                var oldCornerArray = (oldNodes[i].Geometry as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;
                oldNodes[i].Transformation?.TransformPoints(oldCornerArray);
                if (LorsaRa.Math.LinearAlgebra.Helper.VectorEqual(LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(oldCornerArray), normal, 1.0e-6))
                {
                    // An old node on a plane facing the same way that shares at least two corners
                    // within 1e-6, such as a wall whose far end moved, counts as the same surface.
                    int cornersInCommon = 0;
                    for (int j = 0; j < cornerArray.Length; j++)
                    {
                        if (oldCornerArray.Contains(cornerArray[j], 1.0e-6))
                        {
                            cornersInCommon++;
                        }

                        if (cornersInCommon == 2)
                            return oldNodes[i];
                    }
                }
            }

            return null;
        }

        protected override object DoClone(object context)
        {
            var result = base.DoClone(context) as ExplodedSolidNode;
            // The clone gets its own geometry and material, subscribes its own handler to the
            // cloned geometry, and registers the geometry as a sub-change.
            result._geometry = _geometry.CloneOrDefault();
            (result._geometry as IMeshable).MeshChanged += result.OnGeometryMeshChanged;
            result.RegisterSubChange(true, result._geometry, "Geometry");
            result._material = _material.CloneOrDefault();
            // Rebuilding here matches the clone's generated children against its own geometry.
            result.ExplodeToSurfaces();

            return result;
        }

        protected virtual bool TryUpdateOldNode(List<ISurface<Vector3>> geometries, ITransformation<Vector3, double>[] transformations,
            List<string> semantics, int index, IGeometryNode<Vector3> oldNode)
        {
            // Replaces geometry and transformation only where they differ and rewrites the index,
            // so an unchanged surface gets no geometry or transformation assignment.
            if (oldNode != null)
            {
                var geometry = geometries[index];
                var transformation = transformations[index];

                if (!oldNode.Geometry.Equals(geometry))
                    oldNode.Geometry = geometry;

                if (!transformation.ToMatrixD3().Equals(oldNode.Transformation))
                    oldNode.Transformation = transformation;

                oldNode.DP.SetValueFast(Helper.ExplodedNodeIndexProperty, index);

                return true;
            }

            return false;
        }

        protected static bool IsTopOrBottom(Vector3 planeNormal)
        {
            // 2π/360/10 is one tenth of a degree in radians, about 0.00175.
            double errorMargin = 2 * Math.PI / 360d / 10d;
            var angleTop = LorsaRa.Math.LinearAlgebra.Helper.AngleNormalized(planeNormal, Vector3.E2);

            return angleTop.Equal(0, errorMargin) || angleTop.Equal(Math.PI, errorMargin);
        }

        private void UpdateFromOldNode(IGeometryNode<Vector3> node, IGeometryNode<Vector3> oldNode)
        {
            node.Material = oldNode.Material.CloneOrDefault();

            // Copies the old node's children to the new node, starting from the last child.
            for (var j = oldNode.Children.Count - 1; j >= 0; j--)
            {
                node.Children.Add(oldNode.Children[j]);
            }
        }

        /// <summary>
        /// Any mesh change of the solid rebuilds all surfaces.
        /// </summary>
        protected virtual void OnGeometryMeshChanged(object sender, EventArgs e)
        {
            ExplodeToSurfaces();
        }

        private void SortGeometries(List<ISurface<Vector3>> geometries, List<string> semantics, ITransformation<Vector3, double>[] transformations)
        {
            // Reorders only the walls, which sit between the first Wall and the first Floor entry;
            // without an extrudable base with border corners the order is left unchanged.
            var baseGeometry = (Geometry as ExtrudedGeometryVector)?.Base as IExtrudable;
            if (baseGeometry == null)
                return;
            var baseCorners = (baseGeometry as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;
            if (baseCorners == null)
                return;
            int wallStartIndex = semantics.IndexOf("Wall");
            int floorStartIndex = semantics.IndexOf("Floor");
            if (wallStartIndex < 0 || floorStartIndex < 0)
                return;

            Vector3 cornerCompare;
            // For base corner i, finds the wall whose reference point lies on that corner and
            // swaps it, with its transformation, into slot wallStartIndex + i; slots before that
            // are not searched again.
            for (int i = 0; i < baseCorners.Length; i++)
            {
                cornerCompare = Vector3.Zero;
                for (int j = wallStartIndex + i; j < Math.Min(floorStartIndex, geometries.Count); j++)
                {
                    var geometryBox = geometries[j].BoundingBox;
                    if (geometryBox is not null)
                    {
                        // The reference point is the local box corner with the largest X1 and the
                        // smallest other coordinates, mapped to world space.
                        cornerCompare = geometryBox.MinCorner;
                        cornerCompare.X1 = geometryBox.MaxCorner.X1;
                        transformations[j]?.TransformPoint(ref cornerCompare);
                        // Semantics are not swapped, because both swapped slots lie in the wall
                        // range.
                        if (LorsaRa.Math.LinearAlgebra.Helper.VectorEqual(baseCorners[i], cornerCompare, 1.0e-6) && i + wallStartIndex != j)
                        {
                            geometries.Swap(i + wallStartIndex, j);
                            transformations.Swap(i + wallStartIndex, j);
                        }
                    }
                }
            }
        }

        public class Activator : SceneNode<Vector3>.Activator
        {
            /// <summary>
            /// Makes an empty node through the protected constructor; FillProperties then supplies
            /// geometry and material.
            /// </summary>
            public override object CreateObject(IDeserializationData data)
            {
                return new ExplodedSolidNode();
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                var solidNode = item as ExplodedSolidNode;
                // Fields are set directly, skipping the Geometry setter's null check; the handler
                // is then subscribed by hand, and FillProperties itself does not call
                // ExplodeToSurfaces.
                solidNode._geometry = data.GetPropertyValue("Geometry") as IModellingGeometry<Vector3>;
                solidNode._material = data.GetPropertyValue("Material") as IMaterial<Vector3>;

                (solidNode._geometry as IMeshable).MeshChanged += solidNode.OnGeometryMeshChanged;
                solidNode.RegisterSubChange(true, solidNode.Geometry, "Geometry");
            }
        }
    }
}
