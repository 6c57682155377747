/*
 * Builds line-list outline meshes for grouped text views and packs them into vertex and index byte
 * arrays for Direct3D 9. IsCompatible admits only group text views whose billboarding mode matches
 * this viewer and that ask for an outline mesh. GetGeometryAndMaterial resolves a font and
 * collects the view's text data with transformations into a group geometry. GetGeometryData turns
 * each entry into 2D outline points and polylines, then writes every polyline segment as an index
 * pair. For camera-billboarded text, SetData also passes a scale taken from the view matrix to the
 * effect on each pass.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.WPF;
using SharpDX.Direct3D9;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;

namespace BuildingDesign.Viewers.D3D9
{

    public class OutlineGroupTextMeshGeometryViewer : TextMeshOutlineGeometryViewer<Vector3>
    {

        /// <summary>
        /// Declares the vertex layout whose Stride sizes the vertex bytes; each vertex is written
        /// below as two consecutive 3-float vectors.
        /// </summary>
        private static readonly VertexDeclaration _vertexDeclaration = new VertexDeclaration(new IVertexElement[] { LorsaRa.Modelling.Sharpdx.Helper.PositionsElement2D, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement });

        /// <summary>
        /// Scratch lists handed to CreateTextOutlineGeometry; they are cleared before each text
        /// entry so one entry's points and indices never mix into the next.
        /// </summary>
        private List<Vector2> _pointsBuffer;
        private List<Indices> _indicesBuffer;

        public OutlineGroupTextMeshGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency, BillboardMode billboardingMode) : base(effectPath, sortOrder, useWithTransparency, _vertexDeclaration)
        {
            _pointsBuffer = new List<Vector2>();
            _indicesBuffer = new List<Indices>();

            BillboardingMode = billboardingMode;
        }

        public BillboardMode BillboardingMode { get; }

        /// <summary>
        /// Because the billboarding mode must match, each mode needs its own viewer instance; views
        /// with CreateOutlineMesh off are left to other viewers.
        /// </summary>
        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            return sceneNodeView is GroupTextViewerBase.ViewBase view && view.BillboardingMode == BillboardingMode && view.CreateOutlineMesh;
        }

        public override void SetData(Device device, Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, int pass)
        {
            base.SetData(device, effect, sceneViewer, pass);

            if (BillboardingMode == BillboardMode.BillboardingToCamera)
            {
                // Only the Vector3 named baseViewScale from decomposing the view matrix is used;
                // rotation and the other vector are discarded.
                sceneViewer.View.ToMatrixD3().Decompose(out Quaternion _, out Vector3 baseViewScale, out Vector3 _);

                effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ViewScaleHandle, baseViewScale.ToSharpDXVector());
            }
        }

        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            // This relies on IsCompatible having admitted only ViewBase views, since the result is
            // used without a null check.
            var groupText = view as GroupTextViewerBase.ViewBase;

            material = groupText.ActualMaterial;
            meshParameters = null;

            var fontFamily = LorsaRa.Modelling.WPF.Helper.GetFontFamily(groupText.ActualMaterial.Family);

            // If the material's font family cannot be resolved, the view's fallback family is
            // tried instead.
            if (fontFamily == null)
                fontFamily = LorsaRa.Modelling.WPF.Helper.GetFontFamily(groupText.FallbackFontFamily);

            var dataWithTransformations = groupText.CreateTextData(view.SceneNode, groupText.TextMaterial, fontFamily);

            // For text not billboarded to the camera, each transformation is prefixed with XZToXY
            // in place, so the change is stored on the data entries themselves.
            if (groupText.BillboardingMode != BillboardMode.BillboardingToCamera)
            {
                var transformation = MatrixD3.XZToXY;

                foreach (var t in dataWithTransformations)
                    t.Transformation = transformation * t.Transformation;
                
            }

            // No text data yields a null geometry; otherwise the entries are wrapped in
            // FilledGroupTextMeshGeometryViewer's GroupGeometry type.
            if (!dataWithTransformations.IsNullOrEmpty())
                geometry = new FilledGroupTextMeshGeometryViewer.GroupGeometry() { Data = dataWithTransformations };
            else
                geometry = null;
            
        }

        protected override void GetGeometryData(IGeometry geometry, IMaterial<Vector3> material, IMeshParameters<Vector3> meshParameters, ISceneViewer<Vector3> sceneViewer, out byte[] vertices, out int usedVerticesLength, out byte[] indices, out int usedIndicesLength, out int singleIndexSize, out PrimitiveType primitiveType)
        {
            var groupGeometry = geometry as FilledGroupTextMeshGeometryViewer.GroupGeometry;
            var data = groupGeometry.Data;

            // With no data, the outputs describe an empty line list, and nothing is rented from
            // the pool.
            if (data == null)
            {
                vertices = null;
                usedVerticesLength = 0;

                indices = null;
                usedIndicesLength = 0;

                singleIndexSize = 0;
                primitiveType = PrimitiveType.LineList;

                return;
            }

            _pointsBuffer.Clear();
            _indicesBuffer.Clear();

            var shapes = new List<Tuple<Vector2[], IndexPolyline[], Vector3>>();

            foreach (var dataWithTransformation in data)
            {
                _pointsBuffer.Clear();
                _indicesBuffer.Clear();

                if (BillboardingMode == BillboardMode.BillboardingToCamera)
                {
                    // The offset is saved before the transformation is reset to identity, so the
                    // outline is built in the text's own space. The offset is later written as the
                    // second vector of every vertex. This also overwrites the entry's stored
                    // transformation.
                    var offset = dataWithTransformation.Transformation.Offset;
                    dataWithTransformation.Transformation = MatrixD3.Identity;

                    TextMeshOutlineGeometryViewer<Vector2>.CreateTextOutlineGeometry(dataWithTransformation, _pointsBuffer, _indicesBuffer, out var estimatedPoints, out var estimatedIndices);

                    // Entries for which no points or polylines were produced are skipped and add
                    // nothing to the buffers.
                    if (estimatedPoints != null && estimatedIndices != null)
                        shapes.Add(new Tuple<Vector2[], IndexPolyline[], Vector3>(estimatedPoints, estimatedIndices, offset));
                }
                else
                {
                    TextMeshOutlineGeometryViewer<Vector2>.CreateTextOutlineGeometry(dataWithTransformation, _pointsBuffer, _indicesBuffer, out var estimatedPoints, out var estimatedIndices);

                    if (estimatedPoints != null && estimatedIndices != null)
                        shapes.Add(new Tuple<Vector2[], IndexPolyline[], Vector3>(estimatedPoints, estimatedIndices, dataWithTransformation.Transformation.Offset));
                }
            }

            // Vertex bytes are the total point count times the stride. Each polyline of n points
            // gives n−1 segments of two indices each; for example, polylines of 5 and 3 points
            // give 4+2 segments, which is 12 indices.
            usedVerticesLength = shapes.Sum(i => i.Item1.Length) * VertexDeclaration.Stride;
            var usedIndices = shapes.Sum(i => i.Item2.Sum(p => p.Data.IsNullOrEmpty() ? 0 : p.Data.Count - 1)) * 2;

            // Rented arrays may be longer than requested, so only the first usedVerticesLength and
            // usedIndicesLength bytes are meaningful.
            vertices = ArrayPool<byte>.Shared.Rent(usedVerticesLength);

            // The threshold tests the index count, not the vertex count: 12 indices stay 2-byte
            // (24 bytes), while 40000 indices switch to 4-byte (160000 bytes).
            singleIndexSize = usedIndices > 32767 ? 4 : 2;
            usedIndicesLength = usedIndices * singleIndexSize;
            indices = ArrayPool<byte>.Shared.Rent(usedIndicesLength);

            var pointIndex = 0;
            var indicesIndex = 0;
            var verticesOffset = 0;

            primitiveType = PrimitiveType.TriangleList;

            foreach (var shape in shapes)
            {
                if (BillboardingMode == BillboardMode.BillboardingToCamera)
                {
                    foreach (var pt in shape.Item1)
                    {
                        // Writes the point through GetBytesAsFloatsWithZeroX3 as three floats,
                        // then the shape's saved offset as the next three, so pointIndex advances
                        // by 24 bytes per point.
                        pt.GetBytesAsFloatsWithZeroX3(vertices, pointIndex);
                        pointIndex += 3 * sizeof(float);

                        shape.Item3.GetBytesAsFloats(vertices, pointIndex);
                        pointIndex += 3 * sizeof(float);
                    }
                }
                else
                {
                    // The shape offset is added as a translation to the XZToXY matrix, and each
                    // point is transformed as (x, y, 0); the second vector slot is written as
                    // zero.
                    var transformation = MatrixD3.XZToXY;
                    transformation.Translate(shape.Item3);

                    foreach (var pt in shape.Item1)
                    {
                        transformation.TransformPoint(new Vector3(pt, 0)).GetBytesAsFloats(vertices, pointIndex);
                        pointIndex += 3 * sizeof(float);

                        Vector3.Zero.GetBytesAsFloats(vertices, pointIndex);
                        pointIndex += 3 * sizeof(float);
                    }
                }

                // Polyline indices are local to their shape, so verticesOffset rebases them. For
                // example, after a first shape with 10 points, local index 3 becomes 13.
                if (singleIndexSize == 2)
                {
                    foreach (var polyline in shape.Item2)
                    {
                        // Empty or null polylines contribute no segments, which matches how
                        // usedIndices was counted above.
                        if (polyline.Data.IsNullOrEmpty())
                            continue;

                        for (int i = 0; i < polyline.Data.Count - 1; i++)
                        {
                            FastBitConverter.GetBytes((short)(polyline.Data[i] + verticesOffset), indices, indicesIndex);
                            FastBitConverter.GetBytes((short)(polyline.Data[i + 1] + verticesOffset), indices, indicesIndex + 2);

                            indicesIndex += 2 * sizeof(short);
                        }
                    }
                }
                else
                {
                    foreach (var polyline in shape.Item2)
                    {
                        if (polyline.Data.IsNullOrEmpty())
                            continue;

                        for (int i = 0; i < polyline.Data.Count - 1; i++)
                        {
                            FastBitConverter.GetBytes(polyline.Data[i] + verticesOffset, indices, indicesIndex);
                            FastBitConverter.GetBytes(polyline.Data[i + 1] + verticesOffset, indices, indicesIndex + 4);

                            indicesIndex += 2 * sizeof(int);
                        }
                    }
                }

                // Advancing by the shape's point count keeps the next shape's indices pointing at
                // its own vertices.
                verticesOffset += shape.Item1.Length;
            }

            // The value set last wins, so the output is always a line list in which each
            // consecutive index pair forms one segment.
            primitiveType = PrimitiveType.LineList;

        }

    }

}
