using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common.Collections;
using System;
using BuildingDesign.Project;
using BuildingDesign.Opening;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Materials;
using System.Collections.Generic;

namespace BuildingDesign
{
    /// <summary>
    /// Defines a planar geometry selector.
    /// </summary>
    public class PlanarGeometrySelector : ObserverBase<Vector3>
    {
        /// <summary>
        /// Defines the planar geometry node.
        /// </summary>
        private IGeometryNode<Vector3> _planarGeometryNode;

        /// <summary>
        /// Gets or sets the plane geometry node.
        /// </summary>
        /// <value>The node.</value>
        public IGeometryNode<Vector3> PlanarGeometryNode
        {
            get
            {
                return _planarGeometryNode;
            }

            set
            {
                // Change notification fires only when a different instance is assigned, not when
                // the same node is set again.
                SetValue(nameof(PlanarGeometryNode), !ReferenceEquals(_planarGeometryNode, value), value, ref _planarGeometryNode);
            }   // set
        }   // PlanarGeometryNode

        /// <summary>
        /// Gets the name of the observer.
        /// </summary>
        /// <value>The name of the observer.</value>
        public override string Name
        {
            get
            {
                return "PlanarGeometrySelector";
            }
        }   // Name

        /// <summary>
        /// Executed when attaching to the SceneEditor.
        /// </summary>
        /// <param name="observable">The observable to subscribe to.</param>
        protected override void DoSubscribe(ISceneViewerHost <Vector3> observable)
        {
            observable.SceneViewerMouseLeftButtonUp += OnSceneEditorMouseLeftButtonUp;
        }   // DoSubscribe

        /// <summary>
        /// Called when the observer is detached from the observable.
        /// </summary>
        /// <param name="observable">The observable to unsubscribe from.</param>
        protected override void DoUnsubscribe(ISceneViewerHost <Vector3> observable)
        {
            observable.SceneViewerMouseLeftButtonUp -= OnSceneEditorMouseLeftButtonUp;
        }   // DoUnsubscribe

        /// <summary>
        /// Called when a property has been changed.
        /// </summary>
        /// <param name="propertyName">The name of the property that has been changed.</param>
        /// <param name="newValue">The new value of the property that was changed.</param>
        /// <param name="oldValue">The old value of the property that was changed.</param>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == nameof(IsEnabled))
            {
                // While enabled, the selection predicate is narrowed to surface geometry that also
                // passes the project snapper test; disabling restores the previous predicates.
                if (IsEnabled == true)
                {
                    Message = BuildingDesign.Properties.Resources.SelectPlanarGeometry;
                    ProjectViewModel.ProjectSceneEditor sceneEditor = Observable as ProjectViewModel.ProjectSceneEditor;
                    if (sceneEditor?.ProjectViewModel != null)
                    {
                        // Predicates are installed only when the editor has a project view model,
                        // but restoring on disable does not check this.
                        SemanticSelector.SetPredicates(sceneEditor, (ISceneNode<Vector3> n) =>
                        {
                            return (n as IGeometryNode<Vector3>)?.Geometry is ISurface<Vector3> && sceneEditor.ProjectViewModel.SnapperHitTestPredicate(n);
                        }); // SetPredicates
                    } // if
                }
                else
                {
                    Message = null;
                    if (Observable is ProjectViewModel.ProjectSceneEditor sceneEditor)
                    {
                        SemanticSelector.RestorePredicates(sceneEditor);
                    } // if
                } // else
            } // if
        } // DoOnPropertyChanged

        /// <summary>
        /// Called when the mouse left button is left up from the scene editor.
        /// </summary>
        /// <param name="sender">The instance that called this method.</param>
        /// <param name="e">The events arguments.</param>
        private void OnSceneEditorMouseLeftButtonUp(object sender, EventArgs e)
        {
            // The highlighted node, rather than the selected one, is used, because highlighting
            // follows the narrowed predicate under the cursor.
            IGeometryNode<Vector3> selectedNode = Observable.SceneManager.HighlightedNodes.OfType<IGeometryNode<Vector3>>().FirstOrDefault();
            if (selectedNode == null)
            {
                return;
            } // if
            IGeometryNode<Vector3> planarNode = GetGetPlanarNode(selectedNode);
            if (planarNode != null)
            {
                PlanarGeometryNode = planarNode;
                // Disabling after a successful pick restores the predicates through
                // DoOnPropertyChanged; a click on nothing planar keeps the selector active.
                IsEnabled = false;
            } // if
        } // OnSceneEditorMouseLeftButtonUp

        /// <summary>
        /// Gets the planar geometry node that is defined by the selected node.
        /// </summary>
        /// <param name="node">The node that is selected.</param>
        /// <returns>Returns the planar geometry node.</returns>
        private IGeometryNode<Vector3> GetGetPlanarNode(IGeometryNode<Vector3> node)
        {
            // Lookup order is the whole geometry if it is planar, then a border face hit by the
            // cursor ray, then a mesh face hit by the ray.
            IPlanarGeometry planarGeometry = node.Geometry as IPlanarGeometry;
            ITransformation<Vector3, double> transformation = null;
            if (TypeHelper.IsNull(planarGeometry))
            {
                planarGeometry = FindIntersectedBorder(node, out transformation);
            } // if
            if (TypeHelper.IsNull(planarGeometry))
            {
                planarGeometry = FindIntersectedMeshPart(node, out transformation);
            } // if

            if (node.GlobalTransformation != null)
            {
                if (transformation == null)
                {
                    transformation = node.GlobalTransformation;
                } // if
                else
                {
                    // A geometry-level transformation found by the lookups is applied before the
                    // node's global transformation, giving a node in world space.
                    transformation = transformation.Prepend(node.GlobalTransformation);
                } // else
            } // if
            if (!TypeHelper.IsNull(planarGeometry))
            {
                GeometryWithTransformation<Vector3> geometryWithTransformation = planarGeometry as GeometryWithTransformation<Vector3>;
                if (geometryWithTransformation != null)
                {
                    // The geometry is cloned so its own transformation can be moved onto the new
                    // node without altering the source geometry.
                    geometryWithTransformation = geometryWithTransformation.CloneOrDefault(null);
                    planarGeometry = geometryWithTransformation as IPlanarGeometry;
                    // Its inner transformation comes first, then the one gathered so far; clearing
                    // it on the clone prevents it from being applied twice.
                    transformation = geometryWithTransformation.Transformation.AppendIfNotNull(transformation);
                    geometryWithTransformation.Transformation = null;
                } // if
                GeometryNode<IPlanarGeometry> planarNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D<IPlanarGeometry>(planarGeometry, null);
                planarNode.Transformation = transformation;
                planarNode.Name = node.Name;
                // The semantic property is copied so that the new node is classified like the node
                // that was clicked.
                planarNode.SetValue(Project.Helper.SemanticProperty, node.Value(Project.Helper.SemanticProperty));
                return planarNode;
            } // if
            return null;
        } // GetGetPlanarNode

        /// <summary>
        /// Gets the border that defines the geometry of the node.
        /// </summary>
        /// <param name="node">The node that is selected..</param>
        /// <param name="transformation">The resulting transformation.</param>
        /// <returns>Returns the intersected border.</returns>
        private IPlanarGeometry FindIntersectedBorder(IGeometryNode<Vector3> node, out ITransformation<Vector3, double> transformation)
        {
            IGeometryWithSurfaceBorder border = node.Geometry as IGeometryWithSurfaceBorder;
            if (border == null)
            {
                transformation = null;
                return null;
            } // if
            IGeometryWithTransformation<Vector3> geometryWithTransformation = node.Geometry as IGeometryWithTransformation<Vector3>;
            Vector3 rayStart, rayNormalized;
            Observable.RayFromCursorToWorld(out rayStart, out rayNormalized);
            // The ray is taken from world space into node space, then into geometry space, so it
            // matches the coordinates of the border faces.
            node.InverseGlobalTransformation?.TransformLine(ref rayStart, ref rayNormalized);
            if (geometryWithTransformation?.Transformation != null)
            {
                // The arguments here are passed in the same order as in the line above.
                geometryWithTransformation.InverseTransformation.TransformLine(ref rayStart, ref rayNormalized);
            } // if
            List<PointIntersection<Vector3>> intersections = new List<PointIntersection<Vector3>>();
            List<Tuple<PointIntersection<Vector3>[], IPlanarGeometry>> candidates = new List<Tuple<PointIntersection<Vector3>[], IPlanarGeometry>>();
            foreach (ISurface<Vector3> subSurface in border.Border)
            {
                IPlanarGeometry planarGeometry = subSurface as IPlanarGeometry;
                if (planarGeometry != null)
                {
                    IIntersectable<Vector3> intersectable = subSurface.CreateIntersectable(null);
                    intersections.Clear();
                    // StartRay limits the hits to points in front of the cursor.
                    intersectable.IntersectionPoints(intersections, rayStart, rayNormalized, LineTypes.StartRay);
                    if (intersections.Count > 0)
                    {
                        candidates.Add(Tuple.Create(intersections.ToArray(), planarGeometry));
                    } // if
                } // if
            } // foreach
            transformation = geometryWithTransformation?.Transformation;
            if (candidates.Count > 0)
            {
                // The face nearest the ray start wins, measured by its nearest hit point; squared
                // distance is enough for ordering.
                Tuple<PointIntersection<Vector3>[], IPlanarGeometry> planarIntersection = candidates.MinItem((i) => i.Item1.Select((p) => p.Point).Min((p) => p.DistanceSquared(rayStart)));
                return planarIntersection.Item2;
            } // if
            return null;
        } // FindIntersectedBorder

        /// <summary>
        /// Gets the mesh part of the node that is intersected by the cursor ray.
        /// </summary>
        /// <param name="node">The node that is selected..</param>
        /// <param name="transformation">The resulting transformation.</param>
        /// <returns>Returns the intersected mesh part.</returns>
        private IPlanarGeometry FindIntersectedMeshPart(IGeometryNode<Vector3> node, out ITransformation<Vector3, double> transformation)
        {
            IPolygonMesh<Vector3> meshGeometry = node.Geometry as IPolygonMesh<Vector3>;
            // Geometry that is not already a mesh but can be meshed is converted with simple
            // parameters, so its faces come from a generated mesh.
            if (meshGeometry == null && node.Geometry is IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>)
            {
                meshGeometry = (node.Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>).ToPolygons(Project.Helper.SimpleMeshParameters);
            } // if
            if (meshGeometry == null)
            {
                transformation = null;
                return null;
            } // if
            Vector3 rayStart, rayNormalized;
            Observable.RayFromCursorToWorld(out rayStart, out rayNormalized);
            if (node.InverseGlobalTransformation != null)
            {
                node.InverseGlobalTransformation.TransformLine(ref rayStart, ref rayNormalized);
            } // if
            if (meshGeometry.Transformation != null)
            {
                meshGeometry.InverseTransformation.TransformLine(ref rayStart, ref rayNormalized);
            } // if

            List<PointIntersection<Vector3>> intersections = new List<PointIntersection<Vector3>>();
            List<Tuple<PointIntersection<Vector3>[], int>> candidates = new List<Tuple<PointIntersection<Vector3>[], int>>();
            // A single polygon is reused for every face to avoid allocating one per face; the
            // winning face is rebuilt into it afterwards.
            Polygon polygon = new Polygon();
            for (int i = 0; i < meshGeometry.ChildrenCount; i++)
            {
                polygon.Points.Clear();
                meshGeometry.GetChildrenIndexesAt(i).GetValues(meshGeometry.Points, polygon.Points);
                IIntersectable<Vector3> intersectable = polygon.CreateIntersectable(null);
                // Faces that produce no intersectable, such as degenerate ones, are skipped.
                if (intersectable != null)
                {
                    intersections.Clear();
                    intersectable.IntersectionPoints(intersections, rayStart, rayNormalized, LineTypes.StartRay);
                    if (intersections.Count > 0)
                    {
                        candidates.Add(Tuple.Create(intersections.ToArray(), i));
                    } // if
                } // if
            } // for
            transformation = meshGeometry?.Transformation;
            if (candidates.Count > 0)
            {
                // Only the face index is stored per candidate, so the nearest face's points have
                // to be reloaded because the polygon now holds the last face tested.
                int partIndex = candidates.MinItem((i) => i.Item1.Select((p) => p.Point).Min((p) => p.DistanceSquared(rayStart))).Item2;
                IIndexes partIndexes = meshGeometry.GetChildrenIndexesAt(partIndex);
                polygon.Points.Clear();
                partIndexes.GetValues(meshGeometry.Points, polygon.Points);
                return polygon;
            } // if
            return null;
        } // FindIntersectedMeshPart
    } // PlanarGeometrySelector
} // BuildingDesign
