// Stand-in for Assimp (the Open Asset Import Library's .NET wrapper): the scene types that model
// import and export build and read. The import library itself is not here, so AssimpContext
// refuses every file with a NotSupportedException.
using System;
using System.Collections.Generic;

namespace Assimp
{
	public class AssimpContext : IDisposable
	{
		public Scene ImportFile(string file, PostProcessSteps postProcessFlags)
		{
			throw new NotSupportedException($"3D model files cannot be imported here ({file}): the model import library is not part of this build.");
		}

		public bool ExportFile(Scene scene, string fileName, string exportFormatId)
		{
			throw new NotSupportedException($"3D model files cannot be exported here ({fileName}): the model import library is not part of this build.");
		}

		/// <summary>
		/// Frees nothing, as no native importer exists here; the library's context releases its
		/// unmanaged resources when disposed.
		/// </summary>
		public void Dispose()
		{
		}
	}

	[Flags]
	public enum PostProcessSteps
	{
		None = 0,
		CalculateTangentSpace = 0x1,
		JoinIdenticalVertices = 0x2,
		Triangulate = 0x8,
		GenerateSmoothNormals = 0x40,
		SplitLargeMeshes = 0x80,
		ImproveCacheLocality = 0x800,
		RemoveRedundantMaterials = 0x1000,
		SortByPrimitiveType = 0x8000,
		FindDegenerates = 0x10000,
		FindInvalidData = 0x20000,
		GenerateUVCoords = 0x40000,
	}

	public static class PostProcessPreset
	{
		/// <summary>
		/// Unlike the library's preset, this one lacks LimitBoneWeights, which the enum here does
		/// not define.
		/// </summary>
		public static PostProcessSteps TargetRealTimeQuality =>
			PostProcessSteps.CalculateTangentSpace | PostProcessSteps.GenerateSmoothNormals | PostProcessSteps.JoinIdenticalVertices
			| PostProcessSteps.ImproveCacheLocality | PostProcessSteps.RemoveRedundantMaterials | PostProcessSteps.SplitLargeMeshes
			| PostProcessSteps.Triangulate | PostProcessSteps.GenerateUVCoords | PostProcessSteps.SortByPrimitiveType
			| PostProcessSteps.FindDegenerates | PostProcessSteps.FindInvalidData;
	}

	public class Scene
	{
		public Node RootNode { get; set; }

		public List<Mesh> Meshes { get; } = new List<Mesh>();

		public int MeshCount => Meshes.Count;

		public List<Material> Materials { get; } = new List<Material>();
	}

	public class Node
	{
		public Node(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;

		public List<int> MeshIndices { get; } = new List<int>();

		public int MeshCount => MeshIndices.Count;

		public List<Node> Children { get; } = new List<Node>();

		public int ChildCount => Children.Count;
	}

	[Flags]
	public enum PrimitiveType
	{
		Point = 1,
		Line = 2,
		Triangle = 4,
		Polygon = 8,
	}

	public class Mesh
	{
		public Mesh(string name, PrimitiveType primitiveType)
		{
			Name = name;
			PrimitiveType = primitiveType;
		}

		public string Name { get; set; }

		public PrimitiveType PrimitiveType { get; set; }

		public List<Vector3D> Vertices { get; } = new List<Vector3D>();

		public int VertexCount => Vertices.Count;

		public List<Face> Faces { get; } = new List<Face>();

		public int FaceCount => Faces.Count;

		public int MaterialIndex { get; set; }
	}

	public class Face
	{
		public Face(int[] indices)
		{
			Indices = new List<int>(indices);
		}

		public List<int> Indices { get; private set; }

		public int IndexCount => Indices.Count;
	}

	public class Material
	{
		public Color4D ColorDiffuse { get; set; }

		public Color4D ColorAmbient { get; set; }

		public Color4D ColorEmissive { get; set; }

		public float Opacity { get; set; } = 1;
	}

	public struct Color4D
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public Color4D(float r, float g, float b, float a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}

	public struct Vector3D
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3D(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	/// <summary>A 4 × 4 matrix: A1 to A4 the first row, D1 to D4 the last.</summary>
	public struct Matrix4x4
	{
		public float A1, A2, A3, A4;
		public float B1, B2, B3, B4;
		public float C1, C2, C3, C4;
		public float D1, D2, D3, D4;

		public Matrix4x4(float a1, float a2, float a3, float a4, float b1, float b2, float b3, float b4,
			float c1, float c2, float c3, float c4, float d1, float d2, float d3, float d4)
		{
			A1 = a1; A2 = a2; A3 = a3; A4 = a4;
			B1 = b1; B2 = b2; B3 = b3; B4 = b4;
			C1 = c1; C2 = c2; C3 = c3; C4 = c4;
			D1 = d1; D2 = d2; D3 = d3; D4 = d4;
		}

		public static Matrix4x4 Identity => new Matrix4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
	}
}
