/*
 * Places a text node at a point the user confirms. Enabling the base factory makes the node
 * through CreateObject, and the two states take a single point. While the cursor moves, the node
 * follows it. Confirming moves the node to the confirmed point. The three-dimensional subclass
 * makes a three-dimensional text node instead.
 */
using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.Factories
{
	/// <summary>
	/// Puts a text where the user clicks.
	/// </summary>
	public class TextNodeFactory<V> : SceneNodeFactory<V>
		where V : struct
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Text;

		/// <summary>
		/// Makes the material of each text.
		/// </summary>
		public Func<TextMaterial<V>> CreateMaterial { get; set; }

		public override ISceneNode<V> CreateObject()
		{
			// The material is null when CreateMaterial is not set.
			return new TextNode<V>(LorsaRa.Modelling.Properties.Resources.Text, CreateMaterial?.Invoke());
		}

		/// <summary>
		/// One point is taken: the begin state confirms it and the end state finishes.
		/// </summary>
		protected override string[] CreateStates() => new[] { BeginState, EndState };

		protected override string GetMessage(string state) => state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint : null;

		protected override void PointMoved()
		{
			// A position typed into the editor data is kept; otherwise the cursor, in the parent's
			// space, sets it.
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
			}
			EditedNode.Transformation = LorsaRa.Modelling.Scene.Helper.Translation(EditorData.Position);
		}

		protected override void PointConfirmed(V point)
		{
			base.PointConfirmed(point);
			// Translation throws NotSupportedException for any V other than Vector3 or Vector2.
			EditedNode.Transformation = LorsaRa.Modelling.Scene.Helper.Translation(point);
		}
	}
}

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// Puts a text of the space where the user clicks.
	/// </summary>
	public class TextNodeFactory : LorsaRa.Modelling.Scene.Factories.TextNodeFactory<Vector3>
	{
		public override ISceneNode<Vector3> CreateObject()
		{
			return new Nodes.D3.TextNode(LorsaRa.Modelling.Properties.Resources.Text, CreateMaterial?.Invoke());
		}
	}
}
