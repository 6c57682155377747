using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene.Nodes.D3
{
	/// <summary>
	/// A node of the space that shows a geometry.
	/// </summary>
	public interface IGeometryNode : IGeometryNode<Vector3>
	{
	}

	/// <summary>
	/// A node of the space that shows a geometry of type <typeparamref name="G"/>.
	/// </summary>
	public class GeometryNode<G> : GeometryNode<G, Vector3>, IGeometryNode
		where G : class
	{
		public GeometryNode()
		{
		}

		public GeometryNode(G geometry)
			: base(geometry)
		{
		}

		public GeometryNode(G geometry, IMaterial<Vector3> material)
			: base(geometry, material)
		{
		}

		public new class Activator : GeometryNode<G, Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GeometryNode<G>();
		}
	}

	/// <summary>
	/// A node of the space that only groups its children.
	/// </summary>
	public class GroupNode : GroupNode<Vector3>
	{
		public GroupNode()
		{
		}

		public GroupNode(IEnumerable<ISceneNode<Vector3>> children)
			: base(children)
		{
		}

		public new class Activator : GroupNode<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GroupNode();
		}
	}

	/// <summary>
	/// A text in the space.
	/// </summary>
	public class TextNode : TextNode<Vector3>
	{
		TextNode()
		{
		}

		public TextNode(string value, TextMaterial<Vector3> material)
			: base(value, material)
		{
		}

		public new class Activator : TextNode<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new TextNode();
		}
	}
}
