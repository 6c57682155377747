/*
 * Closes the text node over the plane, with an Activator that creates it through the private
 * constructor when reading.
 */
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene.Nodes.D2
{
	/// <summary>
	/// A text in the plane.
	/// </summary>
	public class TextNode : TextNode<Vector2>
	{
		TextNode()
		{
		}

		public TextNode(string value, TextMaterial<Vector2> material)
			: base(value, material)
		{
		}

		public new class Activator : TextNode<Vector2>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new TextNode();
		}
	}
}
