using System;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A node of a scene, whatever the space of its points.
	/// </summary>
	public interface ISceneNode : ISceneItem, INotifyPropertyChanged, ICloneable, ISuppressChangeNotifications, IHaveDynamicProperties, IHaveAvailableProperties, IEnableableWritable
	{
		new string Name { get; set; }

		/// <summary>
		/// The name a node of this kind gets when it has none.
		/// </summary>
		string DefaultName { get; }

		string Description { get; set; }

		/// <summary>
		/// Data of the program attached to the node.
		/// </summary>
		new object Tag { get; set; }

		bool IsVisible { get; set; }

		/// <summary>
		/// True when the node and all its parents are enabled.
		/// </summary>
		bool IsEnabledInStructure { get; }

		/// <summary>
		/// True when the node and all its parents are visible and their layers too.
		/// </summary>
		bool IsVisibleInStructure { get; }

		ISceneNodeLayer Layer { get; set; }

		bool HasChildren { get; }

		bool HasTransformation { get; }

		/// <summary>
		/// A copy of the node and its children made in <paramref name="context"/>, such as a
		/// <see cref="SceneNodeCloningContext"/>.
		/// </summary>
		object Clone(object context);
	}

	/// <summary>
	/// A node of a scene of points of type <typeparamref name="V"/>: it has a parent, children and
	/// a transformation from its own space to the space of its parent.
	/// </summary>
	public interface ISceneNode<V> : ISceneNode, IParentWritable<ISceneNode<V>>, IChildren<ISceneNode<V>>, IHaveBoundingRegion<V>, ITransformable<V>
	{
		new NotifyChangeList<ISceneNode<V>> Children { get; }

		/// <summary>
		/// The transformation from the node's space to its parent's; null is the identity.
		/// </summary>
		ITransformation<V, double> Transformation { get; set; }

		ITransformation<V, double> InverseTransformation { get; }

		/// <summary>
		/// The transformation from the node's space to the space of the root; null is the identity.
		/// </summary>
		ITransformation<V, double> GlobalTransformation { get; }

		ITransformation<V, double> InverseGlobalTransformation { get; }

		/// <summary>
		/// The box of the node and its children in the space of the root.
		/// </summary>
		IBoundingBox<V> GlobalBoundingBox { get; }

		/// <summary>
		/// The box of the node and its children visible in the structure, in the space of the root.
		/// </summary>
		IBoundingBox<V> VisibleGlobalBoundingBox { get; }

		/// <summary>
		/// Grows the corners by the node (and with <paramref name="includeChildren"/> its children)
		/// transformed by <paramref name="transformation"/>; with <paramref name="onlyVisible"/> the
		/// nodes not enabled and visible in the structure are left out. NaN corners stand for an
		/// empty box.
		/// </summary>
		void GrowBoundingBox(ref V minCorner, ref V maxCorner, bool onlyVisible, bool includeChildren, ITransformation<V, double> transformation);

		/// <summary>
		/// Grows the corners by the node's own content (not its children) transformed by
		/// <paramref name="transformation"/>.
		/// </summary>
		void GrowBoundingBoxByThisNode(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation);

		OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation);

		OrientedBoundingBox<V> CreateOrientedBoundingBoxOfThisNode(ITransformation<V, double> transformation);
	}
}
