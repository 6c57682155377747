/*
 * Draws an evaluation points group as a Direct3D9 point list, with one vertex for each enabled,
 * visible child node, placed at that child's transformed origin. GetGeometryAndMaterial collects
 * those positions into the private Geometry. GetGeometryData then packs them into a rented byte
 * buffer of 20-byte vertices that follows _vertexDeclaration: three position floats, then the
 * point material's size and shape as two floats. SetData sets the view-projection matrix for each
 * pass, and UpdateParametersBlock sets each mesh's world matrix and fill color. The nested Mesh
 * watches the scene's selected nodes and queues a view update when the group or one of its
 * children is involved in a selection change.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Specialized;
using PrimitiveType = SharpDX.Direct3D9.PrimitiveType;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;

namespace BuildingDesign.Viewers.D3D9;




public class EvaluationPointsGroupGeometryViewer : GeometryViewer<Vector3>
{
    /// <summary>
    /// The shared static vertex declaration goes to the base class, and pointMaterial must not be
    /// null.
    /// </summary>
    public EvaluationPointsGroupGeometryViewer(string effectPath, int sortOrder, PointMaterial<Vector3> pointMaterial)
        : base(_vertexDeclaration, effectPath, sortOrder, false, null)
    {
        ValidationHelper.ValidateNonNullArgument(pointMaterial, nameof(pointMaterial));

        this.PointMaterial = pointMaterial;
    }

    /// <summary>
    /// Only the constructor checks this for null, while GetGeometryAndMaterial and GetGeometryData
    /// read it each time geometry is built.
    /// </summary>
    public PointMaterial<Vector3> PointMaterial { get; set; }

    /// <summary>
    /// Only views made by EvaluationPointsGroupNodeViewer are drawn by this viewer.
    /// </summary>
    public override bool IsCompatible(ISceneNodeView<Vector3> item) => item is EvaluationPointsGroupNodeViewer.View;

    public override void SetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
    {
        base.SetData(device, effect, sceneViewer, pass);

        // The view-projection matrix is set here once per pass, and the world matrix for each mesh
        // is set later in UpdateParametersBlock.
        effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ViewProjectionHandle, sceneViewer.SharpDXViewProjection);
    }

    protected override string GetTechniqueName(SharpDXControl sharpDXControl)
    {
        // The technique is "Color", or "ColorDepth" when multiple render targets are in use, so
        // the effect file needs both techniques.
        string name = "Color";

        if (sharpDXControl.UseMultipleRenderTargets)
        {
            name += "Depth";
        }

        return name;
    }

    /// <summary>
    /// A child becomes a point only if it is enabled and visible in the structure; derived viewers
    /// can override this filter.
    /// </summary>
    protected virtual bool CreateGeometry(ISceneNode<Vector3> node, ISceneNodeView<Vector3> sceneNodeView)
    {
        return node.IsEnabledInStructure && LorsaRa.Modelling.Scene.Nodes.Helper.IsVisibleInStructure(node);
    }

    protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
    {
        // The child count is an upper bound, because disabled or hidden children are skipped.
        var points = new List<Vector3>(view.SceneNode.Children.Count);

        foreach (var child in view.SceneNode.Children)
        {
            if (CreateGeometry(child, view))
            {
                // Starting from the origin means the transformation yields the child's own
                // position; for example, a translation by (2, 0, 1) gives (2, 0, 1), and a child
                // with no transformation stays at (0, 0, 0).
                var TransformedPoint = Vector3.Zero;
                child.Transformation?.TransformPoint(ref TransformedPoint);

                points.Add(TransformedPoint);
            }
        }

        geometry = new Geometry() { Points = points };

        material = PointMaterial;

        // No mesh parameters are used; all per-point data comes from PointMaterial.
        meshParameters = null;
    }

    protected override void GetGeometryData(IGeometry geometry, IMaterial<Vector3> material, IMeshParameters<Vector3> meshParameters, ISceneViewer<Vector3> sceneViewer, out byte[] vertices, out int usedVerticesLength, out byte[] indices, out int usedIndicesLength, out int singleIndexSize, out PrimitiveType primitiveType)
    {
        // Geometry of any other type gives null here, and it is then treated like an empty point
        // list.
        List<Vector3> Points = (geometry as Geometry)?.Points;
        // With no points, the buffers are null and every length is zero, but the primitive type is
        // still set because out parameters must all be assigned.
        if (Points.IsNullOrEmpty())
        {
            vertices = null;
            usedVerticesLength = 0;
            indices = null;
            usedIndicesLength = 0;
            singleIndexSize = 0;
            primitiveType = PrimitiveType.PointList;
            return;
        }

        // Each vertex takes 20 bytes: 12 for the XYZ position and 8 for size and shape. For
        // example, 3 points need 60 bytes.
        usedVerticesLength = 20 * Points.Count;
        // The rented array can be longer than requested, so only the first usedVerticesLength
        // bytes are valid.
        vertices = ArrayPool<byte>.Shared.Rent(usedVerticesLength);

        primitiveType = PrimitiveType.PointList;

        // No index buffer is used; points are drawn in list order.
        indices = null;
        usedIndicesLength = 0;
        singleIndexSize = 0;

        // Size and shape are the same for every point, so their two floats are encoded once and
        // copied into each vertex.
        byte[] extraData = new byte[8];
        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToSingle(PointMaterial.Size)), 0, extraData, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToSingle(PointMaterial.Shape)), 0, extraData, 4, 4);

        // For vertex i, the position fills bytes i*20 to i*20+11 and size/shape fills the next 8
        // bytes; for i = 2 that is bytes 40–51 and 52–59.
        for (int i = 0; i < Points.Count; i++)
        {
            LorsaRa.Modelling.Sharpdx.Helper.GetBytesAsFloats(Points[i], vertices, i * 20);
            Buffer.BlockCopy(extraData, 0, vertices, (i * 20) + 12, 8);
        }
    }

    public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
    {
        // This line throws if the mesh material is not a PointMaterial or its Fill is not a
        // ColorBrush.
        var color = ((mesh.Material as PointMaterial<Vector3>).Fill as ColorBrush).Color.ToSharpDXColor();
        effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.WorldHandle, GetTransformation(mesh));
        effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ColorHandle, color);
    }

    /// <summary>
    /// The element order, position then the SizeAndShape Vector2 (specular usage), must match the
    /// byte layout written in GetGeometryData. The element's lambda is empty, and the bytes for it
    /// are filled directly in that method.
    /// </summary>
    private static VertexDeclaration _vertexDeclaration = new VertexDeclaration(new IVertexElement[]
                                                                                  {
                                                                                        LorsaRa.Modelling.Sharpdx.Helper.PositionsElement,
                                                                                        new VertexElement<Vector2, RawVector2>("SizeAndShape", ElementUsage.Specular, ChannelBind.NoBind, (a, b) => { }),
                                                                                  });

    /// <summary>
    /// Subscribes to selection changes when constructed and unsubscribes in Dispose; without
    /// Dispose, the selection collection's event keeps the mesh referenced.
    /// </summary>
    private class Mesh : global::LorsaRa.Modelling.Sharpdx.Direct3D9.Views.Mesh<Vector3>
    {
        public Mesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, global::LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<Vector3> viewer, VertexDeclaration vertexDeclaration)
            : base(material, sceneNodeView, viewer, vertexDeclaration)
        {
            sceneNodeView.SceneViewer.SceneManager.SelectedNodes.CollectionChanged += OnSelectedNodesChanged;
        }

        public override void Dispose()
        {
            this.SceneNodeView.SceneViewer.SceneManager.SelectedNodes.CollectionChanged -= OnSelectedNodesChanged;

            base.Dispose();
        }

        private void OnSelectedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Returns without doing anything when the mesh has no scene node view.
            if (SceneNodeView == null)
            {
                return;
            }

            // A Reset event carries no items, so the whole current selection is scanned for the
            // group node or one of its direct children.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var node in this.SceneNodeView.SceneViewer.SceneManager.SelectedNodes)
                {
                    if ((object)node == (object)this.SceneNodeView.SceneNode || (object)node.Parent == (object)this.SceneNodeView.SceneNode)
                    {
                        this.SceneNodeView.SceneViewer.EnqueViewUpdate(this.SceneNodeView);
                        return;
                    }
                }

                // After a Reset with no matching node, a mesh drawn by
                // SelectedEvaluationPointsGroupGeometryViewer still updates, for example when the
                // selection has been cleared.
                if (this.GeometryViewer is SelectedEvaluationPointsGroupGeometryViewer)
                {
                    this.SceneNodeView.SceneViewer.EnqueViewUpdate(this.SceneNodeView);
                    return;
                }
            }
            else
            {
                // Added items are checked first, then removed items; the first match queues one
                // update and returns, so each event queues at most one update.
                if (e.NewItems != null)
                {
                    foreach (var addedObject in e.NewItems)
                    {
                        if (addedObject is ISceneNode<Vector3> addedSceneNode)
                        {
                            if ((object)addedSceneNode == (object)this.SceneNodeView.SceneNode || (object)addedSceneNode.Parent == (object)this.SceneNodeView.SceneNode)
                            {
                                this.SceneNodeView.SceneViewer.EnqueViewUpdate(this.SceneNodeView);
                                return;
                            }
                        }
                    }
                }

                if (e.OldItems != null)
                {
                    foreach (var removedObject in e.OldItems)
                    {
                        if (removedObject is ISceneNode<Vector3> removedSceneNode)
                        {
                            if ((object)removedSceneNode == (object)this.SceneNodeView.SceneNode || (object)removedSceneNode.Parent == (object)this.SceneNodeView.SceneNode)
                            {
                                this.SceneNodeView.SceneViewer.EnqueViewUpdate(this.SceneNodeView);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds only the point list: it has no bounding box, is not transformable, adds nothing to the
    /// geometry hash, and has no cached values.
    /// </summary>
    private class Geometry : IGeometry, ICloneable, IEquatable<IGeometry>
    {
        public List<Vector3> Points;

        public bool IsTransformable => false;

        public int Dimension => 3;

        public string Name => "Geometry";

        public IBoundingBox<Vector3> BoundingBox => null;

        public object Clone()
        {
            // The clone gets its own list, so changing one list's contents does not affect the
            // other, and a null list stays null.
            return new Geometry() { Points = Points == null ? null : new List<Vector3>(Points) };
        }

        public bool Equals(IGeometry other, Tolerances tolerances)
        {
            // Tolerances are ignored; equality is by reference only.
            return Equals(other);
        }

        public bool Equals(IGeometry other)
        {
            // Two Geometry instances holding the same points are not equal unless they are the
            // same object.
            return ReferenceEquals(this, other);
        }

        public void FillGeometryHashCode(GeometryValueHash hash)
        {
        }

        public void InvalidateCachedValues()
        {
        }
    }
}
