using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// What the scene nodes have whatever the space of their points: the enabled and visible
	/// states, the layer and the tag, and the property definitions shared by all nodes.
	/// </summary>
	public abstract class SceneNode : SceneItem, ISceneNode, IDeserializable
	{
		public static readonly IProperty IsEnabledProperty;
		public static readonly IProperty IsVisibleProperty;
		public static readonly IProperty LayerProperty;
		public static readonly IProperty TransformationProperty;

		/// <summary>
		/// True on nodes that a factory or another node made and keeps up to date.
		/// </summary>
		public static readonly DynamicProperty IsGeneratedProperty;

		bool _isEnabled = true;
		bool _isVisible = true;
		ISceneNodeLayer _layer;

		static SceneNode()
		{
			IsEnabledProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneNode>(nameof(IsEnabled), true, false, new ResourceValue<string>("IsEnabled"));
			IsVisibleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneNode>(nameof(IsVisible), true, false, new ResourceValue<string>("IsVisible"));
			LayerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneNode>(nameof(Layer), true, false, new ResourceValue<string>("Layer"));
			// The transformation is typed by the space of the points; the property is found on the
			// node's own type for the nodes of other spaces.
			TransformationProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneNode<Vector3>>("Transformation", true, true, new ResourceValue<string>("Transformation"));
			IsGeneratedProperty = DynamicProperty.Register<bool>("IsGenerated", typeof(SceneNode), false);
		}

		#region Properties

		public bool IsEnabled
		{
			get => _isEnabled;
			set
			{
				if (SetValue(nameof(IsEnabled), value != _isEnabled, value, ref _isEnabled))
				{
					OnPropertyChanged(nameof(IsEnabledInStructure));
				}
			}
		}

		public bool IsVisible
		{
			get => _isVisible;
			set
			{
				if (SetValue(nameof(IsVisible), value != _isVisible, value, ref _isVisible))
				{
					OnPropertyChanged(nameof(IsVisibleInStructure));
				}
			}
		}

		public bool IsEnabledInStructure => _isEnabled && (StructureParent?.IsEnabledInStructure ?? true);

		public bool IsVisibleInStructure => _isVisible && (_layer?.IsVisible ?? true) && (StructureParent?.IsVisibleInStructure ?? true);

		public ISceneNodeLayer Layer
		{
			get => _layer;
			set => SetValue(nameof(Layer), !ReferenceEquals(value, _layer), value, ref _layer, true);
		}

		public virtual string DefaultName => LorsaRa.Modelling.Properties.Resources.Node;

		public abstract bool HasChildren { get; }

		public abstract bool HasTransformation { get; }

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				foreach (var property in base.AvailableProperties)
				{
					yield return property;
				}
				yield return IsEnabledProperty;
				yield return IsVisibleProperty;
				yield return LayerProperty;
			}
		}

		/// <summary>
		/// The node whose enabled and visible states this node's structure states depend on.
		/// </summary>
		protected abstract ISceneNode StructureParent { get; }

		#endregion

		/// <summary>
		/// A copy of the node and its children made in <paramref name="context"/>.
		/// </summary>
		public object Clone(object context)
		{
			return DoClone(context ?? new SceneNodeCloningContext());
		}

		protected override object DoClone(object context)
		{
			var clone = (SceneNode)base.DoClone(context);
			// The clone shares the layer and hears of its changes too.
			clone.RegisterSubChange(true, clone._layer, nameof(Layer));
			return clone;
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);
			if (ReferenceEquals(sender, _layer) && e.PropertyName() == nameof(ISceneNodeLayer.IsVisible))
			{
				OnPropertyChanged(nameof(IsVisibleInStructure));
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			if (!_isEnabled)
			{
				data.AddValueType(_isEnabled, nameof(IsEnabled));
			}
			if (!_isVisible)
			{
				data.AddValueType(_isVisible, nameof(IsVisible));
			}
			if (_layer != null)
			{
				data.Add(_layer, nameof(Layer), SerializationType.Reference);
			}
		}

		/// <summary>
		/// Called by the reader when the whole document is read, so that a node can use the items
		/// it refers to. The node itself needs nothing then.
		/// </summary>
		public virtual void OnActivated(IReader reader)
		{
		}

		public new abstract class Activator : SceneItem.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var node = (SceneNode)item;
				node._isEnabled = data.GetPropertyValue(nameof(IsEnabled), true);
				node._isVisible = data.GetPropertyValue(nameof(IsVisible), true);
				node._layer = data.GetPropertyValue<ISceneNodeLayer>(nameof(Layer));
				node.RegisterSubChange(true, node._layer, nameof(Layer));
			}
		}
	}

	/// <summary>
	/// A node of a scene of points of type <typeparamref name="V"/>.
	/// </summary>
	public class SceneNode<V> : SceneNode, ISceneNode<V>
		where V : struct
	{
		ISceneNode<V> _parent;
		ParentChildrenList<ISceneNode<V>, ISceneNode<V>> _children;
		ITransformation<V, double> _transformation;
		ITransformation<V, double> _inverseTransformation;

		public SceneNode()
		{
			_children = new ParentChildrenList<ISceneNode<V>, ISceneNode<V>>(this);
			RegisterSubChange(true, _children, nameof(Children));
		}

		public SceneNode(IEnumerable<ISceneNode<V>> children)
			: this()
		{
			if (children != null)
			{
				_children.AddRange(children);
			}
		}

		#region Tree

		public ISceneNode<V> Parent => _parent;

		public NotifyChangeList<ISceneNode<V>> Children => _children;

		IEnumerable<ISceneNode<V>> IChildren<ISceneNode<V>>.Children => _children;

		public override bool HasChildren => _children.Count > 0;

		protected override ISceneNode StructureParent => _parent;

		protected override DynamicProperties InheritanceParent => _parent as DynamicProperties;

		public void SetParent(ISceneNode<V> parent, bool removeFromOldParent = true)
		{
			var oldParent = _parent;
			if (ReferenceEquals(oldParent, parent))
			{
				return;
			}
			if (removeFromOldParent && oldParent != null)
			{
				oldParent.Children.Remove(this);
			}
			_parent = parent;
			OnPropertyChanged(nameof(Parent), parent, oldParent);
		}

		#endregion

		#region Transformation

		public ITransformation<V, double> Transformation
		{
			get => _transformation;
			set => SetValue(nameof(Transformation), !Equals(value, _transformation), value, _transformation, v =>
			{
				_transformation = v;
				_inverseTransformation = null;
			});
		}

		public ITransformation<V, double> InverseTransformation
		{
			get
			{
				if (_transformation == null)
				{
					return null;
				}
				return _inverseTransformation ??= _transformation.Inverse;
			}
		}

		public override bool HasTransformation => _transformation != null && !_transformation.IsIdentity;

		public ITransformation<V, double> GlobalTransformation => _transformation.AppendIfNotNull(_parent?.GlobalTransformation);

		public ITransformation<V, double> InverseGlobalTransformation => GlobalTransformation?.Inverse;

		/// <summary>
		/// Applies <paramref name="transformation"/> after the node's transformation, in the space
		/// of the parent.
		/// </summary>
		public void Transform(ITransformation<V, double> transformation)
		{
			if (transformation == null)
			{
				return;
			}
			Transformation = _transformation.AppendIfNotNull(transformation);
		}

		#endregion

		#region Bounding boxes

		/// <summary>
		/// The box of the node and its children in the space of the parent.
		/// </summary>
		public IBoundingBox<V> BoundingBox => GetBoundingBox(false, true, _transformation);

		public IBoundingBox<V> GlobalBoundingBox => GetBoundingBox(false, true, GlobalTransformation);

		public IBoundingBox<V> VisibleGlobalBoundingBox => GetBoundingBox(true, true, GlobalTransformation);

		IBoundingBox<V> GetBoundingBox(bool onlyVisible, bool includeChildren, ITransformation<V, double> transformation)
		{
			V min = Spaces.NaN<V>();
			V max = min;
			GrowBoundingBox(ref min, ref max, onlyVisible, includeChildren, transformation);
			return Spaces.IsNaN(min) ? null : Spaces.CreateBoundingBox(min, max);
		}

		public void GrowBoundingBox(ref V minCorner, ref V maxCorner, bool onlyVisible, bool includeChildren, ITransformation<V, double> transformation)
		{
			if (onlyVisible && !(IsEnabledInStructure && IsVisibleInStructure))
			{
				return;
			}
			GrowBoundingBoxByThisNode(ref minCorner, ref maxCorner, transformation);
			if (!includeChildren)
			{
				return;
			}
			foreach (var child in _children)
			{
				child.GrowBoundingBox(ref minCorner, ref maxCorner, onlyVisible, true, child.Transformation.AppendIfNotNull(transformation));
			}
		}

		/// <summary>
		/// A node without content of its own adds nothing.
		/// </summary>
		public virtual void GrowBoundingBoxByThisNode(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
		}

		/// <summary>
		/// The box around the node and its children, oriented by <paramref name="transformation"/>.
		/// </summary>
		public virtual OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation)
		{
			V min = Spaces.NaN<V>();
			V max = min;
			GrowBoundingBox(ref min, ref max, false, true, null);
			return Spaces.IsNaN(min) ? null : new OrientedBoundingBox<V>(Spaces.CreateBoundingBox(min, max), transformation);
		}

		/// <summary>
		/// The box around the node's own content, oriented by <paramref name="transformation"/>.
		/// </summary>
		public virtual OrientedBoundingBox<V> CreateOrientedBoundingBoxOfThisNode(ITransformation<V, double> transformation)
		{
			V min = Spaces.NaN<V>();
			V max = min;
			GrowBoundingBoxByThisNode(ref min, ref max, null);
			return Spaces.IsNaN(min) ? null : new OrientedBoundingBox<V>(Spaces.CreateBoundingBox(min, max), transformation);
		}

		#endregion

		#region Clone and serialization

		protected override object DoClone(object context)
		{
			var clone = (SceneNode<V>)base.DoClone(context);
			clone._parent = null;
			clone._children = new ParentChildrenList<ISceneNode<V>, ISceneNode<V>>(clone);
			clone.RegisterSubChange(true, clone._children, nameof(Children));
			var cloningContext = context as SceneNodeCloningContext;
			if (cloningContext == null || cloningContext.CloneChildren)
			{
				using (cloningContext?.EnterChildren())
				{
					foreach (var child in _children)
					{
						clone._children.Add((ISceneNode<V>)child.Clone(context));
					}
				}
			}
			return clone;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			if (_transformation != null)
			{
				data.Add(_transformation, nameof(Transformation));
			}
			if (_children.Count > 0)
			{
				data.Add(_children.ToArray(), nameof(Children));
			}
		}

		public new class Activator : SceneNode.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SceneNode<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var node = (SceneNode<V>)item;
				node._transformation = data.GetPropertyValue<ITransformation<V, double>>(nameof(Transformation));
				var children = data.GetPropertyValue<IEnumerable<ISceneNode<V>>>(nameof(Children));
				if (children != null)
				{
					node._children.AddRange(children.Where(c => c != null));
				}
			}
		}

		#endregion

		public override string ToString() => Name ?? DefaultName;
	}
}
