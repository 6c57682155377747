/*
 * Checks the scene-graph behaviour of SceneNode<Vector3> trees: local transformations composing
 * into global ones, values and enabled or visible states reaching children from parents and
 * layers, bounding boxes gathering a subtree, cloning copying it, and a tree surviving XML writing
 * and reading. Each test builds its own small tree. Apart from the copy-id property registered
 * inside one test, the only shared state is the Semantic property, created once by the static
 * field.
 */
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Xunit;
using NodesHelper = LorsaRa.Modelling.Scene.Nodes.Helper;

namespace BuildingDesign.Tests.Modelling
{
	public class SceneNodeTests
	{
		/// <summary>
		/// The value set on an ancestor is read on its descendants in the tests below, so this
		/// property is looked up through the parents.
		/// </summary>
		static readonly DynamicProperty Semantic = DynamicProperty.Register<string>("Tests.Modelling.Semantic", null, true);

		/// <summary>
		/// The content box spans width by height from its left-bottom corner. The node's bounding
		/// box therefore runs from (0,0,0) to (width,height,0) in its own space, which the box
		/// assertions below rely on.
		/// </summary>
		static TextNode Text(double width, double height)
		{
			var box = new ContentBox<Vector3>(new Size2(width, height), RelativePositions.LeftBottom, Alignment.Begin, Alignment.Begin);
			return new TextNode("text", new TextMaterial<Vector3>("Arial", 1.0, renderCallback: box));
		}

		[Fact]
		public void GlobalTransformationComposesTheParentsAndFollowsAMove()
		{
			// Leaf origin traced: its translation gives (1,0,0), middle's scaling gives (2,0,0),
			// and root's translation gives (3,2,3), the value asserted below.
			var root = new SceneNode<Vector3> { Transformation = MatrixD3.Translation(1, 2, 3) };
			var middle = new GroupNode { Transformation = MatrixD3.Scaling(2) };
			var leaf = new SceneNode<Vector3> { Transformation = MatrixD3.Translation(1, 0, 0) };
			root.Children.Add(middle);
			middle.Children.Add(leaf);

			Assert.Equal(new Vector3(3, 2, 3), leaf.GlobalTransformation.TransformPoint(Vector3.Zero));
			Assert.Equal(Vector3.Zero, leaf.InverseGlobalTransformation.TransformPoint(new Vector3(3, 2, 3)));
			// The chain from leaf up to middle leaves middle's own transformation out. Appending
			// it once gives (2,0,0); were it already included, the scaling would act twice and
			// give (4,0,0).
			Assert.Equal(new Vector3(2, 0, 0), NodesHelper.Transformation(leaf, middle).AppendIfNotNull(middle.Transformation).TransformPoint(Vector3.Zero));
			Assert.Same(root, leaf.Root());

			// Transform applies after the node's own transformation, in the parent's space.
			leaf.Transform(MatrixD3.Translation(0, 1, 0));
			// The leaf now sits at (1,1,0) in middle's space, which is scaled to (2,2,0) and moved
			// to (3,4,3).
			Assert.Equal(new Vector3(3, 4, 3), leaf.GlobalTransformation.TransformPoint(Vector3.Zero));

			// Adding a node to another parent takes it from the old one.
			root.Children.Add(leaf);
			Assert.Same(root, leaf.Parent);
			Assert.Empty(middle.Children);
			// Without middle's scaling, the same local (1,1,0) only gets root's translation,
			// giving (2,3,3).
			Assert.Equal(new Vector3(2, 3, 3), leaf.GlobalTransformation.TransformPoint(Vector3.Zero));
		}

		[Fact]
		public void StructureStatesAndInheritedValuesComeFromTheParents()
		{
			var layer = new SceneNodeLayer("walls");
			var area = new SceneNode<Vector3>();
			var room = new SceneNode<Vector3> { Layer = layer };
			var wall = new SceneNode<Vector3>();
			area.Children.Add(room);
			room.Children.Add(wall);
			area.SetValue(Semantic, "Area");
			// Only wall is marked generated; room keeps false, so the flag is neither taken from
			// children nor passed up.
			NodesHelper.SetIsGenerated(wall, true);

			// The value is set only on area, yet wall reads it through room.
			Assert.Equal("Area", wall.Value<string>(Semantic));
			Assert.True(wall.IsGenerated() && !room.IsGenerated());
			// WithParents starts at the node itself and walks upwards. ThisAndAllChildren walks
			// downwards from area, and AllChildren with a filter skips the node it starts from.
			Assert.Equal(new ISceneNode<Vector3>[] { wall, room, area }, wall.WithParents());
			Assert.Equal(new ISceneNode<Vector3>[] { wall }, area.AllChildren(n => n.IsGenerated()));
			Assert.Equal(new ISceneNode<Vector3>[] { area, room, wall }, ((ISceneNode<Vector3>)area).ThisAndAllChildren());

			// Disabling an ancestor disables the whole subtree in structure; area is re-enabled so
			// the rest of the test starts from an enabled tree.
			area.IsEnabled = false;
			Assert.False(wall.IsEnabledInStructure);
			area.IsEnabled = true;

			var changes = new System.Collections.Generic.List<string>();
			room.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
			// Hiding room's layer hides wall too, since wall takes it through room, while area
			// above the layer stays visible. Room raises PropertyChanged for IsVisibleInStructure
			// although its own IsVisible is untouched.
			layer.IsVisible = false;
			Assert.False(wall.IsVisibleInStructure);
			Assert.True(area.IsVisibleInStructure);
			Assert.Contains(nameof(ISceneNode.IsVisibleInStructure), changes);
		}

		[Fact]
		public void BoundingBoxesHoldTheSubtree()
		{
			var root = new SceneNode<Vector3> { Transformation = MatrixD3.Translation(10, 0, 0) };
			var big = Text(2, 1);
			big.Transformation = MatrixD3.Scaling(2);
			var small = Text(1, 1);
			small.Transformation = MatrixD3.Translation(-5, 0, 0);
			root.Children.Add(big);
			root.Children.Add(small);

			// Traced: big's (0,0)-(2,1) scaled by 2 is (0,0)-(4,2), and small's (0,0)-(1,1) moved
			// by -5 is (-5,0)-(-4,1). Their union (-5,0)-(4,2) moved by root's 10 gives
			// (5,0,0)-(14,2,0).
			var box = root.GlobalBoundingBox;
			Assert.Equal(new Vector3(5, 0, 0), box.MinCorner);
			Assert.Equal(new Vector3(14, 2, 0), box.MaxCorner);
			// The box of a node lies in the space of its parent.
			Assert.Equal(new Vector3(4, 2, 0), big.BoundingBox.MaxCorner);
			// A node with no content and no children has no box at all, not an empty one.
			Assert.Null(new SceneNode<Vector3>().GlobalBoundingBox);

			small.IsVisible = false;
			// With small hidden, only big counts: its min (0,0,0) plus 10 gives (10,0,0).
			// GlobalBoundingBox still includes the hidden node.
			Assert.Equal(new Vector3(10, 0, 0), root.VisibleGlobalBoundingBox.MinCorner);
			Assert.Equal(new Vector3(5, 0, 0), root.GlobalBoundingBox.MinCorner);
		}

		[Fact]
		public void CloneCopiesTheSubtreeWithoutTouchingTheOriginal()
		{
			var root = new SceneNode<Vector3> { Name = "root" };
			var child = Text(1, 1);
			root.Children.Add(child);
			root.SetValue(Semantic, "Level");

			// With the default context, the clone gets its own copy of the child, parented to the
			// clone, and carries the Semantic value.
			var clone = (SceneNode<Vector3>)root.Clone(new SceneNodeCloningContext());
			var clonedChild = clone.Children.Single();
			Assert.NotSame(child, clonedChild);
			Assert.Same(clone, clonedChild.Parent);
			Assert.Same(root, child.Parent);
			Assert.Equal("Level", clone.Value<string>(Semantic));

			// Changes made on the copy must not reach the original's name or the child's null
			// transformation.
			clone.Name = "copy";
			clonedChild.Transform(MatrixD3.Translation(1, 0, 0));
			Assert.Equal("root", root.Name);
			Assert.Null(child.Transformation);

			// With these context arguments, the clone comes back without children while the
			// original keeps its one child.
			var shallow = (SceneNode<Vector3>)root.Clone(new SceneNodeCloningContext(false, false, 0));
			Assert.Empty(shallow.Children);
			Assert.Single(root.Children);
		}

		[Fact]
		public void CloneKeepsAPasteMarkOfEachNode()
		{
			// The paste numbers each copied node so that it finds the node's clone by that number.
			var copyId = DynamicProperty.Register<int>("Tests.Modelling.CopyId", -1, true, null, true);
			// Values of this property start at -1. With the Reset mode set here, the clone is
			// still expected to read 0 for the root and 1 for the child, in ThisAndAllChildren
			// order.
			copyId.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reset;
			var root = new SceneNode<Vector3>();
			var child = Text(1, 1);
			root.Children.Add(child);
			root.SetValue(copyId, 0);
			child.SetValue(copyId, 1);

			var clone = (SceneNode<Vector3>)root.Clone(new SceneNodeCloningContext());

			Assert.Equal(new[] { 0, 1 }, clone.ThisAndAllChildren().Select(n => n.Value<int>(copyId)));
		}

		[Fact]
		public void SceneRoundTripsThroughXml()
		{
			var layer = new SceneNodeLayer("objects");
			var root = new SceneNode<Vector3> { Name = "scene", Transformation = MatrixD3.Translation(1, 2, 3) };
			var group = new GroupNode { Layer = layer, IsEnabled = false };
			var text = Text(2, 1);
			text.Layer = layer;
			text.IsVisible = false;
			root.Children.Add(group);
			group.Children.Add(text);
			group.SetValue(Semantic, "Object");

			// Writer and reader each need the serializers or activators of every library whose
			// types appear in the tree (common, math and modelling); the reader's are registered
			// for version 0.
			var writer = new Writer();
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(writer);
			LorsaRa.Common.Helper.AddXMLSerializators(writer);
			LorsaRa.Math.Helper.AddXMLSerializators(writer);
			LorsaRa.Modelling.Helper.AddXMLSerializators(writer);
			var reader = new Reader();
			LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(0, reader.Activators, reader.XmlParsers);
			LorsaRa.Common.Helper.AddXMLActivators(0, reader.Activators, reader.XmlParsers);
			LorsaRa.Math.Helper.AddXMLActivators(0, reader.Activators, reader.XmlParsers);
			LorsaRa.Modelling.Helper.AddXMLActivators(0, reader.Activators, reader.XmlParsers);
			// Serialize writes the whole tree from root, and Deserialize returns the rebuilt root.
			// Problems met while reading are collected in reader.Exceptions, which is checked
			// first.
			reader.Read(writer.Serialize(root));
			var read = (SceneNode<Vector3>)reader.Deserialize();

			Assert.Empty(reader.Exceptions);
			Assert.Equal("scene", read.Name);
			Assert.Equal(MatrixD3.Translation(1, 2, 3), read.Transformation);
			var readGroup = Assert.IsType<GroupNode>(read.Children.Single());
			var readText = Assert.IsType<TextNode>(readGroup.Children.Single());
			Assert.Same(readGroup, readText.Parent);
			Assert.False(readGroup.IsEnabled);
			Assert.False(readText.IsVisible);
			// The shared layer comes back as one instance for both nodes, not as two copies.
			Assert.Same(readGroup.Layer, readText.Layer);
			Assert.Equal("objects", readText.Layer.Name);
			Assert.Equal("Object", readText.Value<string>(Semantic));
			Assert.Equal(text.Material, readText.Material);
			// The text's box (0,0)-(2,1) moved by (1,2,3) ends at (3,3,3). It counts although the
			// text is hidden and its group disabled.
			Assert.Equal(new Vector3(3, 3, 3), read.GlobalBoundingBox.MaxCorner);
		}
	}
}
