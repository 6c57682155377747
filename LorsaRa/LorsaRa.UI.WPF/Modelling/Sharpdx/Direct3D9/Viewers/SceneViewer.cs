// Part of the renderer stand-in: the Direct3D 9 scene viewer. It keeps the views of the nodes
// real (made by the viewers of its view mode, following the scene as it changes) and works out
// the camera transformations; drawing goes to the stand-in device, which draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers
{
	/// <summary>
	/// Shows the scene of its scene manager with the viewers of its view mode.
	/// </summary>
	public abstract class SceneViewer<V> : NotifyPropertyChange, ISceneViewer<V>, IDisposable
		where V : struct
	{
		readonly Dictionary<ISceneNode<V>, List<ISceneNodeView<V>>> _views = new Dictionary<ISceneNode<V>, List<ISceneNodeView<V>>>();
		readonly HashSet<ISceneNode<V>> _watchedNodes = new HashSet<ISceneNode<V>>();
		ISceneManager<V> _sceneManager;
		ICameraNode<V> _camera;
		IRenderWindowHost _renderWindowHost;
		V _padding;
		V _renderingOffset;
		Predicate<ISceneNode<V>> _visibleNodePredicate;
		bool _isDisposed;

		protected SceneViewer(ISceneViewMode<V> sceneViewMode)
		{
			SceneViewMode = sceneViewMode;
			if (SceneViewMode != null)
			{
				SceneViewMode.ViewersChanged += OnViewersChanged;
			}
		}

		/// <summary>
		/// Asked when a node changed: the handlers may ask for its views to be made again.
		/// </summary>
		public event EventHandler<UpdateRequestEventArgs> UpdateRequestEvent;

		#region Properties

		/// <summary>
		/// The scene manager of the host the viewer is shown in.
		/// </summary>
		public ISceneManager<V> SceneManager
		{
			get => _sceneManager;
			set
			{
				if (_sceneManager == value)
				{
					return;
				}
				DisposeAllViews();
				UnwatchAll();
				_sceneManager = value;
				if (_sceneManager?.Root != null)
				{
					Watch(_sceneManager.Root);
					CreateViews(_sceneManager.Root);
				}
				OnPropertyChanged(nameof(SceneManager));
			}
		}

		public ICameraNode<V> Camera
		{
			get => _camera;
			set
			{
				if (_camera == value)
				{
					return;
				}
				if (_camera != null)
				{
					_camera.PropertyChanged -= OnCameraPropertyChanged;
				}
				_camera = value;
				if (_camera != null)
				{
					_camera.PropertyChanged += OnCameraPropertyChanged;
				}
				OnPropertyChanged(nameof(Camera));
				ForceRedraw();
			}
		}

		public ISceneViewMode<V> SceneViewMode { get; }

		public IRenderWindowHost RenderWindowHost
		{
			get => _renderWindowHost;
			set
			{
				if (_renderWindowHost == value)
				{
					return;
				}
				(_renderWindowHost as SharpDXControl)?.RemoveSceneViewer(this);
				_renderWindowHost = value;
				(_renderWindowHost as SharpDXControl)?.AddSceneViewer(this);
				OnPropertyChanged(nameof(RenderWindowHost));
			}
		}

		/// <summary>
		/// From the space of the root to the space of the camera.
		/// </summary>
		public ITransformation<V, double> View => _camera?.View;

		public ITransformation<V, double> WorldToViewport => CreateWorldToViewport();

		public ITransformation<V, double> ViewportToWorld => WorldToViewport?.Inverse;

		/// <summary>
		/// The view and the projection, for the shaders.
		/// </summary>
		public RawMatrix SharpDXViewProjection => GetViewProjection().ToSharpDXMatrix();

		public V Padding
		{
			get => _padding;
			set => SetValue(nameof(Padding), !_padding.Equals(value), value, ref _padding);
		}

		public IBoundingBox<V> SceneBoundingBox
		{
			get
			{
				var scene = _sceneManager?.Scene;
				if (scene == null)
				{
					return null;
				}
				var boxes = scene.ThisAndAllChildren().Where(n => _views.ContainsKey(n)).Select(n => n.GetGlobalBoundingBoxOfThisNode()).Where(b => b != null).ToList();
				return boxes.Count == 0 ? null : LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(boxes);
			}
		}

		public Predicate<ISceneNode<V>> VisibleNodePredicate
		{
			get => _visibleNodePredicate;
			set
			{
				if (_visibleNodePredicate == value)
				{
					return;
				}
				_visibleNodePredicate = value;
				OnPropertyChanged(nameof(VisibleNodePredicate));
				ForceCompleteViewRecreation();
			}
		}

		public V RenderingOffset => _renderingOffset;

		/// <summary>
		/// The views of <paramref name="node"/>; empty when it has none.
		/// </summary>
		public IReadOnlyList<ISceneNodeView<V>> GetViews(ISceneNode<V> node)
		{
			return node != null && _views.TryGetValue(node, out var views) ? views : (IReadOnlyList<ISceneNodeView<V>>)Array.Empty<ISceneNodeView<V>>();
		}

		#endregion

		#region Camera

		/// <summary>
		/// From the space of the root to the space the shaders project to (before the viewport).
		/// </summary>
		protected abstract MatrixD3 GetViewProjection();

		protected abstract ITransformation<V, double> CreateWorldToViewport();

		protected Size2 ViewportSize
		{
			get
			{
				var size = _renderWindowHost?.Size ?? Size2.Zero;
				return size.Width > 0 && size.Height > 0 ? size : new Size2(1.0, 1.0);
			}
		}

		public void Zoom(IBoundingBox<V> boundingBox, SizeModes3D mode, double aspectRatio)
		{
			if (_camera == null || boundingBox == null)
			{
				return;
			}
			_camera.Zoom(boundingBox, _padding, mode, aspectRatio);
			ForceRedraw();
		}

		public void SetRenderingOffset(V offset)
		{
			if (_renderingOffset.Equals(offset))
			{
				return;
			}
			_renderingOffset = offset;
			OnPropertyChanged(nameof(RenderingOffset));
			ForceRedraw();
		}

		void OnCameraPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(nameof(Camera) + "." + e.PropertyName);
			ForceRedraw();
		}

		#endregion

		#region Views

		public void EnqueViewUpdate(ISceneNode<V> node)
		{
			foreach (var view in GetViews(node).ToArray())
			{
				view.UpdateViews();
			}
			ForceRedraw();
		}

		public void EnqueViewUpdate(ISceneNodeView<V> view)
		{
			view?.UpdateViews();
			ForceRedraw();
		}

		public void EnqueViewRecreation(ISceneNode<V> node)
		{
			if (node == null || !_watchedNodes.Contains(node))
			{
				return;
			}
			DisposeViews(node);
			CreateViews(node);
			ForceRedraw();
		}

		public void ForceCompleteViewRecreation()
		{
			DisposeAllViews();
			if (_sceneManager?.Root != null)
			{
				CreateViews(_sceneManager.Root);
			}
			ForceRedraw();
		}

		public void ForceRedraw()
		{
			if (_renderWindowHost != null)
			{
				_renderWindowHost.NeedsRedraw = true;
			}
		}

		/// <summary>
		/// Called by a view when a change of its node was left to the viewer: the handlers of
		/// <see cref="UpdateRequestEvent"/> may ask for the views to be made again, else the views
		/// of the node are updated when the change was one of a property of the node itself.
		/// </summary>
		internal void OnViewNodeChanged(ISceneNodeView<V> view, PropertyChangedEventArgs e)
		{
			var args = new UpdateRequestEventArgs(view, e);
			UpdateRequestEvent?.Invoke(this, args);
			if (args.IsRecreateRequested)
			{
				EnqueViewRecreation(view.SceneNode);
			}
			else if (e.SinglePropertyName() != null)
			{
				EnqueViewUpdate(view);
			}
		}

		bool IsShown(ISceneNode<V> node)
		{
			return _visibleNodePredicate == null || _visibleNodePredicate(node);
		}

		void CreateViews(ISceneNode<V> node)
		{
			if (_isDisposed || SceneViewMode == null)
			{
				return;
			}
			foreach (var n in node.ThisAndAllChildren())
			{
				if (!IsShown(n))
				{
					continue;
				}
				var views = new List<ISceneNodeView<V>>();
				foreach (var viewer in SceneViewMode.SceneNodeViewers)
				{
					if (viewer.IsCompatible(n))
					{
						var view = viewer.CreateView(n, this);
						if (view != null)
						{
							views.Add(view);
						}
					}
				}
				if (views.Count > 0)
				{
					_views[n] = views;
					foreach (var view in views)
					{
						view.UpdateViews();
					}
				}
			}
		}

		void DisposeViews(ISceneNode<V> node)
		{
			foreach (var n in node.ThisAndAllChildren())
			{
				if (_views.TryGetValue(n, out var views))
				{
					_views.Remove(n);
					foreach (var view in views)
					{
						view.Dispose();
					}
				}
			}
		}

		void DisposeAllViews()
		{
			foreach (var views in _views.Values.ToArray())
			{
				foreach (var view in views)
				{
					view.Dispose();
				}
			}
			_views.Clear();
		}

		void OnViewersChanged(object sender, EventArgs e)
		{
			ForceCompleteViewRecreation();
		}

		#endregion

		#region Following the scene

		void Watch(ISceneNode<V> node)
		{
			foreach (var n in node.ThisAndAllChildren())
			{
				if (_watchedNodes.Add(n))
				{
					n.Children.CollectionChanged += OnChildrenChanged;
					n.PropertyChanged += OnNodePropertyChanged;
				}
			}
		}

		void Unwatch(ISceneNode<V> node)
		{
			foreach (var n in node.ThisAndAllChildren())
			{
				if (_watchedNodes.Remove(n))
				{
					n.Children.CollectionChanged -= OnChildrenChanged;
					n.PropertyChanged -= OnNodePropertyChanged;
				}
			}
		}

		void UnwatchAll()
		{
			foreach (var n in _watchedNodes)
			{
				n.Children.CollectionChanged -= OnChildrenChanged;
				n.PropertyChanged -= OnNodePropertyChanged;
			}
			_watchedNodes.Clear();
		}

		void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			var parent = _watchedNodes.FirstOrDefault(n => ReferenceEquals(n.Children, sender));
			if (parent == null)
			{
				return;
			}
			if (e.Action == NotifyCollectionChangedAction.Move)
			{
				return;
			}
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				// The removed children are not known: the whole branch is followed again.
				foreach (var n in _watchedNodes.Where(n => n != parent && !IsInBranch(n, parent)).ToArray())
				{
					Unwatch(n);
				}
				DisposeViews(parent);
				foreach (var n in _views.Keys.Where(n => !_watchedNodes.Contains(n)).ToArray())
				{
					DisposeViewsOf(n);
				}
				Watch(parent);
				CreateViews(parent);
				ForceRedraw();
				return;
			}
			if (e.OldItems != null)
			{
				foreach (ISceneNode<V> child in e.OldItems)
				{
					DisposeViews(child);
					Unwatch(child);
				}
			}
			if (e.NewItems != null)
			{
				foreach (ISceneNode<V> child in e.NewItems)
				{
					Watch(child);
					CreateViews(child);
				}
			}
			ForceRedraw();
		}

		static bool IsInBranch(ISceneNode<V> node, ISceneNode<V> branch)
		{
			for (var n = node; n != null; n = n.Parent)
			{
				if (n == branch)
				{
					return true;
				}
			}
			return false;
		}

		void DisposeViewsOf(ISceneNode<V> node)
		{
			if (_views.Remove(node, out var views))
			{
				foreach (var view in views)
				{
					view.Dispose();
				}
			}
		}

		void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var node = sender as ISceneNode<V>;
			switch (e.SinglePropertyName())
			{
				case nameof(ISceneNode.IsVisible):
				case nameof(ISceneNode.IsEnabled):
				case nameof(ISceneNode.Layer):
					// Shown or hidden: the views of the branch are made again.
					EnqueViewRecreation(node);
					break;
				case nameof(ISceneNode<V>.Transformation):
					foreach (var n in node.ThisAndAllChildren())
					{
						foreach (var view in GetViews(n))
						{
							(view as SceneNodeViewBase<V>)?.NotifyGlobalTransformationChanged();
						}
					}
					ForceRedraw();
					break;
			}
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Runs the geometry viewers of the view mode over their views, in their order.
		/// </summary>
		internal void Render(SharpDXControl control)
		{
			if (_isDisposed || SceneViewMode == null || control.Device == null)
			{
				return;
			}
			var geometryViews = _views.Values.SelectMany(v => v).OfType<IGeometryViewsOwner<V>>().SelectMany(o => o.GeometryViews).ToList();
			foreach (var geometryViewer in SceneViewMode.GeometryViewers.OfType<GeometryViewer<V>>())
			{
				var meshes = geometryViews.OfType<Views.Mesh<V>>().Where(m => m.GeometryViewer == geometryViewer && m.SceneNodeView.IsEnabled).ToList();
				if (meshes.Count > 0)
				{
					geometryViewer.Render(control, this, meshes);
				}
			}
		}

		#endregion

		public virtual void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}
			DisposeAllViews();
			UnwatchAll();
			_isDisposed = true;
			if (SceneViewMode != null)
			{
				SceneViewMode.ViewersChanged -= OnViewersChanged;
			}
			Camera = null;
			RenderWindowHost = null;
		}

		/// <summary>
		/// A change of a node left to the handlers of <see cref="UpdateRequestEvent"/>.
		/// </summary>
		public class UpdateRequestEventArgs : EventArgs
		{
			public UpdateRequestEventArgs(ISceneNodeView<V> view, PropertyChangedEventArgs args)
			{
				View = view;
				Args = args;
			}

			public ISceneNodeView<V> View { get; }

			public PropertyChangedEventArgs Args { get; }

			public bool IsRecreateRequested { get; private set; }

			/// <summary>
			/// Asks for the views of the node to be made again.
			/// </summary>
			public void RequestRecreate()
			{
				IsRecreateRequested = true;
			}
		}
	}

	/// <summary>
	/// A view of a scene node that keeps views of its geometries.
	/// </summary>
	internal interface IGeometryViewsOwner<V>
		where V : struct
	{
		IEnumerable<IGeometryView<V>> GeometryViews { get; }
	}
}

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3
{
	/// <summary>
	/// Shows a scene of the space through a projection camera.
	/// </summary>
	public class SceneViewer : SceneViewer<Vector3>
	{
		public SceneViewer(ISceneViewMode<Vector3> sceneViewMode)
			: base(sceneViewMode)
		{
		}

		protected override MatrixD3 GetViewProjection()
		{
			var view = View.ToMatrixD3();
			var size = ViewportSize;
			double aspectRatio = size.Width / size.Height;
			MatrixD3 projection;
			switch (Camera)
			{
				case LorsaRa.Modelling.Scene.Nodes.D3.PerspectiveCameraNode perspective:
				{
					double near = perspective.NearPlaneDistance > 0 ? perspective.NearPlaneDistance : 0.01;
					double far = perspective.FarPlaneDistance > near ? perspective.FarPlaneDistance : near * 1000;
					double yScale = 1.0 / System.Math.Tan(System.Math.PI * perspective.FieldOfView / 360.0);
					double xScale = yScale / aspectRatio;
					double q = far / (near - far);
					projection = new MatrixD3(xScale, 0, 0, 0, 0, yScale, 0, 0, 0, 0, q, -1, 0, 0, near * q, 0);
					break;
				}
				case LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode orthographic:
				{
					double near = orthographic.NearPlaneDistance;
					double far = orthographic.FarPlaneDistance > near ? orthographic.FarPlaneDistance : near + 1000;
					var viewSize = orthographic.GetViewportSize(aspectRatio);
					double d = 1.0 / (near - far);
					projection = new MatrixD3(2.0 / viewSize.Width, 0, 0, 0, 0, 2.0 / viewSize.Height, 0, 0, 0, 0, d, 0, 0, 0, near * d, 1);
					break;
				}
				default:
					projection = MatrixD3.Identity;
					break;
			}
			return MatrixD3.Translation(RenderingOffset).Inverse * view * projection;
		}

		protected override ITransformation<Vector3, double> CreateWorldToViewport()
		{
			if (Camera == null)
			{
				return null;
			}
			var size = ViewportSize;
			var viewport = new MatrixD3(size.Width / 2, 0, 0, 0, 0, -size.Height / 2, 0, 0, 0, 0, 1, 0, size.Width / 2, size.Height / 2, 0, 1);
			return MatrixD3.Translation(RenderingOffset) * GetViewProjection() * viewport;
		}
	}
}

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2
{
	/// <summary>
	/// Shows a scene of the plane (the overlay of a render window) through a camera of the plane.
	/// </summary>
	public class SceneViewer : SceneViewer<Vector2>
	{
		public SceneViewer(ISceneViewMode<Vector2> sceneViewMode)
			: base(sceneViewMode)
		{
		}

		double Scale
		{
			get
			{
				double width = (Camera as LorsaRa.Modelling.Scene.Nodes.D2.CameraNode)?.Width ?? 0.0;
				return width > 0 ? ViewportSize.Width / width : 1.0;
			}
		}

		protected override MatrixD3 GetViewProjection()
		{
			var size = ViewportSize;
			double s = Scale;
			var view = LorsaRa.Modelling.Sharpdx.Helper.ToMatrixD3(View);
			return view * new MatrixD3(2 * s / size.Width, 0, 0, 0, 0, 2 * s / size.Height, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
		}

		protected override ITransformation<Vector2, double> CreateWorldToViewport()
		{
			if (Camera == null)
			{
				return null;
			}
			var size = ViewportSize;
			double s = Scale;
			var toViewport = new MatrixD2(s, 0, 0, 0, -s, 0, size.Width / 2, size.Height / 2, 1);
			var view = View;
			return view == null ? toViewport : view.Append(toViewport);
		}
	}
}
