using System;
using System.Collections.Specialized;
using System.ComponentModel;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace LorsaRa.Modelling.Scene.Views
{
	/// <summary>
	/// The view of a node: it listens to the node and to the selection and highlighting of the
	/// scene manager, and asks its scene viewer to update or make it again as the node changes.
	/// </summary>
	public class SceneNodeViewBase<V> : ISceneNodeView<V>
		where V : struct
	{
		bool _isSelected;
		bool _isHighlighted;
		bool _isDisposed;

		public SceneNodeViewBase(ISceneNode<V> sceneNode, ISceneNodeViewer<V> sceneNodeViewer, ISceneViewer<V> sceneViewer)
		{
			SceneNode = sceneNode;
			SceneNodeViewer = sceneNodeViewer;
			SceneViewer = sceneViewer;
			if (SceneNode != null)
			{
				SceneNode.PropertyChanged += OnSceneNodePropertyChangedHandler;
			}
			var manager = sceneViewer?.SceneManager;
			if (manager != null)
			{
				manager.SelectedNodes.CollectionChanged += OnSelectedNodesChanged;
				manager.HighlightedNodes.CollectionChanged += OnHighlightedNodesChanged;
				_isSelected = manager.SelectedNodes.Contains(sceneNode);
				_isHighlighted = manager.HighlightedNodes.Contains(sceneNode);
			}
		}

		public ISceneNode<V> SceneNode { get; }

		public ISceneNodeViewer<V> SceneNodeViewer { get; }

		public ISceneViewer<V> SceneViewer { get; }

		/// <summary>
		/// True when the view is drawn: its node is enabled and visible in the structure.
		/// </summary>
		public virtual bool IsEnabled => !_isDisposed && SceneNode != null && SceneNode.IsEnabledInStructure && SceneNode.IsVisibleInStructure;

		public bool IsSelected => _isSelected;

		public bool IsHighlighted => _isHighlighted;

		protected bool IsDisposed => _isDisposed;

		public virtual ITransformation<V, double> GetNodeTransformation()
		{
			return SceneNode?.GlobalTransformation;
		}

		public virtual void UpdateViews()
		{
			if (!_isDisposed)
			{
				DoUpdateViews();
			}
		}

		protected virtual void DoUpdateViews()
		{
		}

		/// <summary>
		/// Called when the node or one of its parents moved.
		/// </summary>
		protected virtual void OnGlobalTransformationChanged()
		{
		}

		internal void NotifyGlobalTransformationChanged()
		{
			if (!_isDisposed)
			{
				OnGlobalTransformationChanged();
			}
		}

		protected virtual void OnIsSelectedChanged()
		{
			SceneViewer?.EnqueViewUpdate(this);
		}

		protected virtual void OnIsHighlightedChanged()
		{
			SceneViewer?.EnqueViewUpdate(this);
		}

		/// <summary>
		/// Lets the view handle a change of its node; when it does not, the scene viewer updates
		/// the view or makes it again.
		/// </summary>
		protected virtual void OnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (DoOnSceneNodePropertyChanged(sender, e, e.SinglePropertyName()))
			{
				return;
			}
			(SceneViewer as SceneViewer<V>)?.OnViewNodeChanged(this, e);
		}

		/// <summary>
		/// Handles a change of the node; true when nothing more has to be done.
		/// <paramref name="singlePropertyName"/> is the name of a property of the node itself,
		/// null for a change inside one of its values or children.
		/// </summary>
		protected virtual bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
		{
			// The scene viewer tells the views of the node and its children about a move.
			return singlePropertyName == nameof(ISceneNode<V>.Transformation);
		}

		public virtual void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}
			_isDisposed = true;
			if (SceneNode != null)
			{
				SceneNode.PropertyChanged -= OnSceneNodePropertyChangedHandler;
			}
			var manager = SceneViewer?.SceneManager;
			if (manager != null)
			{
				manager.SelectedNodes.CollectionChanged -= OnSelectedNodesChanged;
				manager.HighlightedNodes.CollectionChanged -= OnHighlightedNodesChanged;
			}
		}

		void OnSceneNodePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			if (!_isDisposed)
			{
				OnSceneNodePropertyChanged(sender, e);
			}
		}

		void OnSelectedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			bool isSelected = SceneViewer.SceneManager.SelectedNodes.Contains(SceneNode);
			if (!_isDisposed && isSelected != _isSelected)
			{
				_isSelected = isSelected;
				OnIsSelectedChanged();
			}
		}

		void OnHighlightedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			bool isHighlighted = SceneViewer.SceneManager.HighlightedNodes.Contains(SceneNode);
			if (!_isDisposed && isHighlighted != _isHighlighted)
			{
				_isHighlighted = isHighlighted;
				OnIsHighlightedChanged();
			}
		}
	}
}
