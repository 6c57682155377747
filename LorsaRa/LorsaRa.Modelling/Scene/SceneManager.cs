using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// Keeps a scene for its viewers and editors: the root holding the scene and the helper nodes
	/// shown with it, the selected and the highlighted nodes, and a bounding volume hierarchy of
	/// the nodes for finding them fast.
	/// </summary>
	public interface ISceneManager<V> : INotifyPropertyChanged
	{
		/// <summary>
		/// The node holding the scene and the helper nodes of the editors.
		/// </summary>
		ISceneNode<V> Root { get; }

		ISceneNode<V> Scene { get; set; }

		NotifyChangeList<ISceneNode<V>> SelectedNodes { get; }

		NotifyChangeList<ISceneNode<V>> HighlightedNodes { get; }

		/// <summary>
		/// The nodes of the root with a content of their own, by their boxes in the space of the
		/// root; rebuilt after the scene changed.
		/// </summary>
		BoundingVolumeHierarchy<ISceneNode<V>, V> BoundingVolumeHierarchy { get; }

		/// <summary>
		/// Tells whether a child is taken where its parent is when the nodes are walked.
		/// </summary>
		Func<ISceneNode<V>, ISceneNode<V>, bool> NodeTranversalUseParentPredicate { get; set; }

		/// <summary>
		/// Tells whether a walk of the nodes may start at a node.
		/// </summary>
		Predicate<ISceneNode<V>> NodeTranversalStartPredicate { get; set; }

		bool IsBVHRegenerationSuppressed { get; }

		/// <summary>
		/// Keeps the hierarchy as it is, whatever changes, until the result is disposed.
		/// </summary>
		IDisposable SuppressBVHRegeneration();

		/// <summary>
		/// Rebuilds the hierarchy now when its rebuilding is suppressed.
		/// </summary>
		void RegenerateBVHIfSuppressed();

		void RemoveAllSnapLines();
	}

	public class SceneManager<V> : NotifyPropertyChange, ISceneManager<V>
		where V : struct
	{
		readonly SceneNode<V> _root;
		readonly NotifyChangeList<ISceneNode<V>> _selectedNodes = new NotifyChangeList<ISceneNode<V>>(false);
		readonly NotifyChangeList<ISceneNode<V>> _highlightedNodes = new NotifyChangeList<ISceneNode<V>>(false);
		ISceneNode<V> _scene;
		BoundingVolumeHierarchy<ISceneNode<V>, V> _boundingVolumeHierarchy;
		int _suppressCount;

		public SceneManager()
		{
			_root = new SceneNode<V>();
			_root.PropertyChanged += OnRootPropertyChanged;
		}

		public ISceneNode<V> Root => _root;

		public ISceneNode<V> Scene
		{
			get => _scene;
			set
			{
				var oldScene = _scene;
				SetValue(nameof(Scene), !ReferenceEquals(value, _scene), value, _scene, v =>
				{
					if (oldScene != null)
					{
						_root.Children.Remove(oldScene);
					}
					_scene = v;
					_selectedNodes.Clear();
					_highlightedNodes.Clear();
					if (v != null)
					{
						_root.Children.Insert(0, v);
					}
				});
			}
		}

		public NotifyChangeList<ISceneNode<V>> SelectedNodes => _selectedNodes;

		public NotifyChangeList<ISceneNode<V>> HighlightedNodes => _highlightedNodes;

		public Func<ISceneNode<V>, ISceneNode<V>, bool> NodeTranversalUseParentPredicate { get; set; }

		public Predicate<ISceneNode<V>> NodeTranversalStartPredicate { get; set; }

		#region Bounding volume hierarchy

		public BoundingVolumeHierarchy<ISceneNode<V>, V> BoundingVolumeHierarchy => _boundingVolumeHierarchy ??= CreateBoundingVolumeHierarchy();

		public bool IsBVHRegenerationSuppressed => _suppressCount > 0;

		public IDisposable SuppressBVHRegeneration()
		{
			_suppressCount++;
			return new Suppression(this);
		}

		public void RegenerateBVHIfSuppressed()
		{
			if (IsBVHRegenerationSuppressed)
			{
				_boundingVolumeHierarchy = null;
			}
		}

		BoundingVolumeHierarchy<ISceneNode<V>, V> CreateBoundingVolumeHierarchy()
		{
			var nodes = new List<ISceneNode<V>>();
			var boxes = new List<PointTuple<V>>();
			foreach (var node in Nodes.Helper.AllChildren(_root))
			{
				V min = Spaces.NaN<V>();
				V max = min;
				node.GrowBoundingBoxByThisNode(ref min, ref max, node.GlobalTransformation);
				if (!Spaces.IsNaN(min))
				{
					nodes.Add(node);
					boxes.Add(new PointTuple<V>(min, max));
				}
			}
			return CreateBoundingVolumeHierarchy(nodes, boxes);
		}

		protected virtual BoundingVolumeHierarchy<ISceneNode<V>, V> CreateBoundingVolumeHierarchy(IList<ISceneNode<V>> nodes, IList<PointTuple<V>> boxes)
		{
			return new BoundingVolumeHierarchy<ISceneNode<V>, V>(nodes, boxes);
		}

		void OnRootPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!IsBVHRegenerationSuppressed)
			{
				_boundingVolumeHierarchy = null;
			}
			OnPropertyChanged(new SubPropertyChangedEventArgs(nameof(Root), sender, e));
		}

		sealed class Suppression : IDisposable
		{
			SceneManager<V> _manager;

			public Suppression(SceneManager<V> manager)
			{
				_manager = manager;
			}

			public void Dispose()
			{
				if (_manager != null)
				{
					_manager._suppressCount--;
					_manager = null;
				}
			}
		}

		#endregion

		#region Snap lines

		/// <summary>
		/// Marks the helper nodes that show the lines the cursor snaps to.
		/// </summary>
		public static readonly object SnapLineTag = "SnapLine";

		public void RemoveAllSnapLines()
		{
			for (int i = _root.Children.Count - 1; i >= 0; i--)
			{
				if (ReferenceEquals(_root.Children[i].Tag, SnapLineTag))
				{
					_root.Children.RemoveAt(i);
				}
			}
		}

		#endregion
	}
}
