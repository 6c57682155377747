/*
 * Turns group text views into one filled triangle mesh for Direct3D 9. GetGeometryAndMaterial
 * builds per-label text data and wraps it in a GroupGeometry. GetGeometryData then meshes each
 * label in parallel into a shared bag, lays every mesh out back to back, and writes vertex and
 * index bytes into pooled arrays. The bag, list and offset lists are instance state that
 * GetGeometryData fills and empties within a single call. In the two billboard modes each vertex
 * carries its label's anchor position, and SetData passes the view scale to the effect.
 */
#nullable enable
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.WPF;
using SharpDX.Direct3D9;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;

namespace BuildingDesign.Viewers.D3D9
{
	public class FilledGroupTextMeshGeometryViewer : TextMeshFilledGeometryViewer<Vector3>
	{
		// Properties.
		public BillboardMode BillboardingMode { get; }

		// Member variables.
		private List<int> _verticesOffsets = new List<int>();
		private List<int> _indicesOffsets = new List<int>();
		/// <summary>
		/// Meshing threads add here concurrently; each entry holds a label's 2D glyph points, its
		/// triangles and the offset taken from its transformation.
		/// </summary>
		private ConcurrentBag<Tuple<Vector2[], IndexTriangle[], Vector3>> _combinedData = new ConcurrentBag<Tuple<Vector2[], IndexTriangle[], Vector3>>();
		/// <summary>
		/// Holds the bag's items in a fixed order, so the offsets from ComputeOffsets and the
		/// parallel byte fill refer to the same item at each index.
		/// </summary>
		private List<Tuple<Vector2[], IndexTriangle[], Vector3>> _combinedDataList = new List<Tuple<Vector2[], IndexTriangle[], Vector3>>();

		/// <summary>
		/// Per-thread scratch lists passed to CreateTextFillGeometry; one instance is reused for
		/// every label a worker thread handles, after a Clear.
		/// </summary>
		public class MeshData
		{
			public List<Vector2> PointsBuffer { get; }
			public List<Indices> IndicesBuffer { get; }

			public MeshData()
			{
				PointsBuffer = new List<Vector2>();
				IndicesBuffer = new List<Indices>();
			}

			public void Clear()
			{
				PointsBuffer.Clear();
				IndicesBuffer.Clear();
			}
		}

		// Member variables.
		private static readonly LorsaRa.Modelling.Scene.Viewers.VertexDeclaration _vertexDeclaration = new LorsaRa.Modelling.Scene.Viewers.VertexDeclaration( LorsaRa.Modelling.Sharpdx.Helper.PositionsElement2D, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement );

		// Constructors.
		public FilledGroupTextMeshGeometryViewer( string effectPath, int sortOrder, bool useWithTransparency, BillboardMode billboardingMode ) :
			base( effectPath, sortOrder, useWithTransparency, _vertexDeclaration )
			=> BillboardingMode = billboardingMode;

		// Methods.
		public override bool IsCompatible( LorsaRa.Modelling.Scene.Views.ISceneNodeView<Vector3> sceneNodeView )
		{
			var _ = sceneNodeView as GroupTextViewerBase.ViewBase;
			// Only group text views with this viewer's billboard mode and no outline mesh are
			// accepted, so a single viewer never mixes layouts that need different vertex contents
			// or techniques.
			return _ is not null && _.BillboardingMode == BillboardingMode && !_.CreateOutlineMesh;
		}

		public override void SetData( Device device, Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, int pass )
		{
			base.SetData( device, effect, sceneViewer, pass );

			if (BillboardingMode == BillboardMode.BillboardingToCamera ||
				BillboardingMode == BillboardMode.ConstainedBillboarding)
			{
				// In the billboard modes the view's scale is extracted by decomposing the view
				// matrix and given to the effect; translation and rotation are discarded.
				var rotationMatrix = sceneViewer.View.ToMatrixD3();
				rotationMatrix.Decompose( out var _, out var viewScale, out var _ );
				effect.SetValue( LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ViewScaleHandle, viewScale.ToSharpDXVector() );
			}
		}

		protected override void GetGeometryAndMaterial( LorsaRa.Modelling.Scene.Views.ISceneNodeView<Vector3> view,
			out IGeometry? geometry, out LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3>? material, out IMeshParameters<Vector3>? meshParameters )
		{
			var groupTextView = view as GroupTextViewerBase.ViewBase;
			material = groupTextView.ActualMaterial;
			meshParameters = null;

			// The material's font family is tried first, then the view's fallback family.
			var fontFamily = LorsaRa.Modelling.WPF.Helper.GetFontFamily( groupTextView.ActualMaterial.Family );
			if (fontFamily is null)
				fontFamily = LorsaRa.Modelling.WPF.Helper.GetFontFamily( groupTextView.FallbackFontFamily );

			var dataWithTransformation = groupTextView.CreateTextData( view.SceneNode, groupTextView.TextMaterial, fontFamily );

			// Convert to the correct plane.
			if (groupTextView.BillboardingMode != BillboardMode.BillboardingToCamera)
			{
				// Premultiplying maps each label's geometry from the XZ plane to the XY plane
				// ahead of its own transformation; camera-facing billboards skip this.
				var convertTransformationMatrix = MatrixD3.XZToXY;
				foreach (var item in dataWithTransformation)
					item.Transformation = convertTransformationMatrix * item.Transformation;
			}

			if (!dataWithTransformation.IsNullOrEmpty())
			{
				// Geometry stays null when there is no text data, so nothing is built for an empty
				// view.
				geometry = new GroupGeometry() { Data = dataWithTransformation };
				return;
			}
			geometry = default;
		}

		public class GroupGeometry : IGeometry
		{
			// Properties.
			public bool IsTransformable => throw new NotImplementedException();
			public int Dimension => throw new NotImplementedException();
			public string Name => throw new NotImplementedException();
			public IBoundingBox<Vector3> BoundingBox => throw new NotImplementedException();

			// Methods.
			public object Clone()
				=> throw new NotImplementedException();

			public bool Equals( IGeometry? other, LorsaRa.Math.Geometry.Tolerances tolerances )
				=> throw new NotImplementedException();

			public bool Equals( IGeometry? other )
				=> throw new NotImplementedException();

			public void FillGeometryHashCode( GeometryValueHash hash )
				=> throw new NotImplementedException();

			public void InvalidateCachedValues()
				=> throw new NotImplementedException();

			/// <summary>
			/// The per-label text data that GetGeometryData reads back.
			/// </summary>
			public List<GroupTextViewerBase.DataWithTransformation> Data;
		}

		protected override void GetGeometryData( IGeometry? geometry, LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3>? material, IMeshParameters<Vector3>? meshParameters,
			ISceneViewer<Vector3> sceneViewer,
			out byte[]? vertices, out int usedVerticesLength, out byte[]? indices, out int usedIndicesLength, out int singleIndexSize, out PrimitiveType primitiveType )
		{
			var _ = geometry as GroupGeometry;
			var points = _.Data;
			// Without data, empty outputs are returned with a triangle list type and zero sizes.
			if (points is null)
			{
				vertices = default;
				usedVerticesLength = 0;
				indices = default;
				usedIndicesLength = 0;
				singleIndexSize = 0;
				primitiveType = PrimitiveType.TriangleList;
				return;
			}

			if (BillboardingMode == BillboardMode.BillboardingToCamera || BillboardingMode == BillboardMode.ConstainedBillboarding)
			{
				Parallel.ForEach( points, () => new MeshData(), ( item, state, meshData ) =>
					{
						meshData.Clear();
						// For billboards only the label's translation is kept; the transformation
						// is reset to identity so the glyphs are meshed in their own local 2D
						// frame and positioned from the stored anchor.
						var position = item.Transformation.Offset;
						item.Transformation = MatrixD3.Identity;
						// Labels for which no vertices or indices come back are skipped and add
						// nothing to the mesh.
						TextMeshFilledGeometryViewer<Vector2>.CreateTextFillGeometry( ( TextMeshData )item, meshData.PointsBuffer, meshData.IndicesBuffer, out var tempVertices, out var tempIndices );
						if (tempVertices is not null && tempIndices is not null)
							_combinedData.Add( new( tempVertices, tempIndices, position ) );
						return meshData;
					}, ( meshData ) => { return; } );
			}
			else
			{
				Parallel.ForEach( points, () => new MeshData(), ( item, state, meshData ) =>
					{
						meshData.Clear();
						TextMeshFilledGeometryViewer<Vector2>.CreateTextFillGeometry( ( TextMeshData )item, meshData.PointsBuffer, meshData.IndicesBuffer, out var tempVertices, out var tempIndices );
						if (tempVertices is not null && tempIndices is not null)
							_combinedData.Add( new( tempVertices, tempIndices, item.Transformation.Offset ) );
						return meshData;
					}, ( meshData ) => { return; } );
			}

			// Each vertex is a position plus a second 3-float element (24 bytes in the offsets
			// below). The pooled arrays may be longer than requested, so the used lengths give the
			// valid portion.
			usedVerticesLength = _combinedData.Sum(i => i.Item1.Length) * VertexDeclaration.Stride;
			var indicesSize = _combinedData.Sum( i => i.Item2.Length ) * 3;
			vertices = ArrayPool<byte>.Shared.Rent( usedVerticesLength );
			// The width is chosen from the total index count: 12000 triangles give 36000 indices,
			// above 32767, so 4-byte indices and 144000 bytes.
			singleIndexSize = indicesSize > 32767 ? 4 : 2;
			usedIndicesLength = indicesSize * singleIndexSize;
			indices = ArrayPool<byte>.Shared.Rent( usedIndicesLength );
			primitiveType = PrimitiveType.TriangleList;

			// The bag's order is unspecified; copying it once gives a stable index for the offset
			// lists and the parallel fill.
			_combinedData.CopyTo( _combinedDataList );
			ComputeOffsets( singleIndexSize );
			var localVectices = vertices;
			var localIndices = indices;
			var localSingleIndexSize = singleIndexSize;
			Parallel.For( 0, _combinedDataList.Count, ( i ) =>
			{
				var item = _combinedDataList[ i ];
				var usedVerticesOffset = _verticesOffsets[ i ];
				var usedIndicesOffset = _indicesOffsets[ i ];
				// Converts the byte offset into a vertex count, which is added to this label's
				// local indices so they point into the combined vertex buffer.
				var vertexOffset = usedVerticesOffset / 24;

				if (BillboardingMode == BillboardMode.BillboardingToCamera || BillboardingMode == BillboardMode.ConstainedBillboarding)
				{
					foreach (var point in item.Item1)
					{
						// Billboard vertices hold the glyph point with z = 0 followed by the label
						// anchor, and stay in label-local space.
						point.GetBytesAsFloatsWithZeroX3( localVectices, usedVerticesOffset );
						usedVerticesOffset += 12;
						item.Item3.GetBytesAsFloats( localVectices, usedVerticesOffset );
						usedVerticesOffset += 12;
					}
				}
				else
				{
					var convertTransformationMatrix = MatrixD3.XZToXY;
					// Other modes transform points on the CPU: XZ to XY, then the label offset,
					// with a zero vector in the second element.
					convertTransformationMatrix.Translate( item.Item3 );
					foreach (var point in item.Item1)
					{
						convertTransformationMatrix.TransformPoint( new Vector3( point, 0 ) ).GetBytesAsFloats( localVectices, usedVerticesOffset );
						usedVerticesOffset += 12;
						Vector3.Zero.GetBytesAsFloats( localVectices, usedVerticesOffset );
						usedVerticesOffset += 12;
					}
				}

				if (localSingleIndexSize == 2)
					FillIndicesAsShorts( localIndices, item.Item2, usedIndicesOffset, vertexOffset );
				else
					FillIndicesAsInts( localIndices, item.Item2, usedIndicesOffset, vertexOffset );
			} );

			// The bag and lists are emptied so that the next call starts with no entries left over
			// from this one.
			while (!_combinedData.IsEmpty)
				_combinedData.TryTake( out var _ );
			_combinedDataList.Clear();

			_verticesOffsets.Clear();
			_indicesOffsets.Clear();
		}

		protected override string GetTechniqueName( SharpDXControl sharpDXControl )
		{
			var techniqueName = base.GetTechniqueName( sharpDXControl );

			if (BillboardingMode == BillboardMode.ConstainedBillboarding)
				techniqueName += "_ConstainedBillboarding";

			return techniqueName;
		}

		/// <summary>
		/// Prefix sums in bytes: each item starts where the previous one ended. With labels of 10
		/// and 6 vertices and 8 and 4 triangles using 2-byte indices, the vertex offsets are 0 and
		/// 240 and the index offsets are 0 and 48. Item 1 therefore starts at vertex 240 / 24 = 10.
		/// </summary>
		private void ComputeOffsets( int singleIndexSize )
		{
			_verticesOffsets.Clear();
			_indicesOffsets.Clear();

			for (int itemIndex = 0; itemIndex < _combinedDataList.Count; ++itemIndex)
			{
				if (itemIndex == 0)
				{
					_verticesOffsets.Add( 0 );
					_indicesOffsets.Add( 0 );
					continue;
				}

				var prevItem = _combinedDataList[ itemIndex - 1 ];
				int rawOffset = 0;
				// For item 1 the previous offset is item 0's zero, so starting from 0 gives the
				// same result.
				if (itemIndex > 1)
					rawOffset = _verticesOffsets[ itemIndex - 1 ];
				_verticesOffsets.Add( rawOffset + prevItem.Item1.Length * 2 * 12 );
					
				rawOffset = 0;
				if (itemIndex > 1)
					rawOffset = _indicesOffsets[ itemIndex - 1 ];
				_indicesOffsets.Add( rawOffset + prevItem.Item2.Length * 3 * singleIndexSize );
			}
		}

		/// <summary>
		/// Writes each triangle's three indices as 4-byte integers, shifted by the label's first
		/// vertex, starting at indicesOffset and advancing 12 bytes per triangle.
		/// </summary>
		private static void FillIndicesAsInts( byte[] buffer, IndexTriangle[] triangles, int indicesOffset, int offset )
		{
			foreach (var triangle in triangles)
			{
				FastBitConverter.GetBytes(triangle.Index1 + offset, buffer, indicesOffset);
				indicesOffset += 4;
				FastBitConverter.GetBytes( triangle.Index2 + offset, buffer, indicesOffset );
				indicesOffset += 4;
				FastBitConverter.GetBytes( triangle.Index3 + offset, buffer, indicesOffset );
				indicesOffset += 4;
			}
		}

		/// <summary>
		/// Same as the integer version, but each shifted index is cast to short and takes 2 bytes,
		/// 6 per triangle.
		/// </summary>
		private static void FillIndicesAsShorts(byte[] buffer, IndexTriangle[] triangles, int indicesOffset, int offset )
		{
			foreach (var triangle in triangles)
			{
				FastBitConverter.GetBytes( ( short )( triangle.Index1 + offset ), buffer, indicesOffset );
				indicesOffset += 2;
				FastBitConverter.GetBytes( ( short )( triangle.Index2 + offset ), buffer, indicesOffset );
				indicesOffset += 2;
				FastBitConverter.GetBytes( ( short )( triangle.Index3 + offset ), buffer, indicesOffset );
				indicesOffset += 2;
			}
		}
	}
}
