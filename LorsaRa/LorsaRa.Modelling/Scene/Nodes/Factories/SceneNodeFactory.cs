using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.Nodes.Factories
{
	/// <summary>
	/// A node whose children are copies of a template, laid out by the node (in a grid, on a
	/// circle, along a line). The children are made again (<see cref="Regenerate"/>) whenever the
	/// template or the layout changes; what the user set on a child (enabled, visible, its own
	/// properties) stays with the child at the same place of the layout.
	/// </summary>
	public class SceneNodeFactory<V> : SceneNode<V>
		where V : struct
	{
		public static readonly IProperty TemplateProperty;

		ISceneNode<V> _template;
		bool _skipRegeneration;
		bool _isRegenerating;
		List<int> _invalidIndexes = new List<int>();

		static SceneNodeFactory()
		{
			TemplateProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneNodeFactory<V>>(nameof(Template), true, false, new ResourceValue<string>(nameof(Template)));
		}

		public SceneNodeFactory()
		{
		}

		/// <summary>
		/// The node copied for each child; it is in no scene.
		/// </summary>
		public ISceneNode<V> Template
		{
			get => _template;
			set
			{
				if (SetValue(nameof(Template), !ReferenceEquals(value, _template), value, ref _template, true))
				{
					Regenerate();
				}
			}
		}

		/// <summary>
		/// True to hold the regenerations back (while several values change at once).
		/// </summary>
		public bool SkipRegeneration
		{
			get => _skipRegeneration;
			set => _skipRegeneration = value;
		}

		/// <summary>
		/// True to let the next regenerations drop what the user set on the children.
		/// </summary>
		public bool ForgetPropertiesOnRegeneration { get; set; }

		/// <summary>
		/// The places of the layout whose children <see cref="RemoveInvalidChildren"/> removed at the
		/// last regeneration, in increasing order.
		/// </summary>
		public List<int> InvalidIndexes => _invalidIndexes;

		#region Regeneration

		/// <summary>
		/// Makes the children again from the template.
		/// </summary>
		public void Regenerate()
		{
			if (_skipRegeneration || _isRegenerating || !PrepareRegeneration())
			{
				return;
			}
			_isRegenerating = true;
			try
			{
				var oldChildren = Children.ToArray();
				var oldIndexes = _invalidIndexes;
				_invalidIndexes = new List<int>();
				Children.Clear();
				DoRegenerate();
				RemoveInvalidChildren();
				if (!ForgetPropertiesOnRegeneration)
				{
					RestoreProperties(oldChildren, oldIndexes);
				}
			}
			finally
			{
				_isRegenerating = false;
			}
			AfterRegeneration();
		}

		/// <summary>
		/// False when there is nothing to make the children from.
		/// </summary>
		protected virtual bool PrepareRegeneration() => _template != null;

		/// <summary>
		/// Adds the children (the children are cleared before).
		/// </summary>
		protected virtual void DoRegenerate()
		{
		}

		/// <summary>
		/// Removes the children that do not fit (and records their places in
		/// <see cref="InvalidIndexes"/>).
		/// </summary>
		protected virtual void RemoveInvalidChildren()
		{
		}

		/// <summary>
		/// Called after the children were made.
		/// </summary>
		protected virtual void AfterRegeneration()
		{
		}

		/// <summary>
		/// Forgets the values computed from the layout.
		/// </summary>
		public virtual void InvalidateCachedValues()
		{
		}

		/// <summary>
		/// A copy of the template for a child.
		/// </summary>
		protected ISceneNode<V> CloneTemplate(object context)
		{
			var clone = (ISceneNode<V>)_template.Clone(context ?? new SceneNodeCloningContext());
			clone.SetIsGenerated(true);
			return clone;
		}

		/// <summary>
		/// Gives each new child what the user set on the old child at the same place.
		/// </summary>
		void RestoreProperties(ISceneNode<V>[] oldChildren, List<int> oldInvalidIndexes)
		{
			var oldByPlace = new Dictionary<int, ISceneNode<V>>();
			int place = 0;
			foreach (var child in oldChildren)
			{
				while (oldInvalidIndexes.BinarySearch(place) >= 0)
				{
					place++;
				}
				oldByPlace[place++] = child;
			}
			place = 0;
			foreach (var child in Children)
			{
				while (_invalidIndexes.BinarySearch(place) >= 0)
				{
					place++;
				}
				if (oldByPlace.TryGetValue(place++, out var old))
				{
					child.IsEnabled = old.IsEnabled;
					child.IsVisible = old.IsVisible;
					old.DP.CopyTo(child);
				}
			}
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);
			if (ReferenceEquals(sender, _template))
			{
				Regenerate();
			}
		}

		#endregion

		/// <summary>
		/// Hands the children over as nodes of their own, placed as they are seen, in the space of
		/// the parent of this node.
		/// </summary>
		public ISceneNode<V>[] Explode()
		{
			var children = Children.ToArray();
			Children.Clear();
			foreach (var child in children)
			{
				child.Transformation = child.Transformation.AppendIfNotNull(Transformation);
				child.SetIsGenerated(false);
			}
			return children;
		}

		#region Clone and serialization

		protected override object DoClone(object context)
		{
			var clone = (SceneNodeFactory<V>)base.DoClone(context);
			clone._template = (ISceneNode<V>)_template?.Clone(context);
			clone._invalidIndexes = new List<int>(_invalidIndexes);
			clone._isRegenerating = false;
			clone.RegisterSubChange(true, clone._template, nameof(Template));
			return clone;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_template, nameof(Template), SerializationType.Child);
			if (_invalidIndexes.Count > 0)
			{
				data.Add(string.Join(",", _invalidIndexes), nameof(InvalidIndexes));
			}
		}

		public new abstract class Activator : SceneNode<V>.Activator
		{
			public abstract override object CreateObject(IDeserializationData data);

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (SceneNodeFactory<V>)item;
				factory._template = data.GetPropertyValue<ISceneNode<V>>(nameof(Template));
				factory.RegisterSubChange(true, factory._template, nameof(Template));
				var invalidIndexes = data.GetPropertyValue<string>(nameof(InvalidIndexes));
				factory._invalidIndexes = string.IsNullOrEmpty(invalidIndexes)
					? new List<int>()
					: invalidIndexes.Split(',').Select(i => int.Parse(i, System.Globalization.CultureInfo.InvariantCulture)).ToList();
			}
		}

		#endregion
	}
}
