using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using CameraNode2D = LorsaRa.Modelling.Scene.Nodes.D2.CameraNode;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// How a host shows its content.
	/// </summary>
	[Flags]
	public enum ContentViewMode
	{
		None = 0,

		/// <summary>
		/// The render windows zoom to the scene when it is set.
		/// </summary>
		ZoomOnLoad = 1,

		/// <summary>
		/// All the render windows are shown at once.
		/// </summary>
		MultiRenderWindow = 2,
	}

	/// <summary>
	/// Shows the scene of a scene manager in render windows and keeps the cursor of the mouse in
	/// them: the render windows share the scene; each has an overlay of its own.
	/// </summary>
	public class SceneViewerHost<V> : NotifyPropertyChange, ISceneViewerHost<V>, IDisposable
		where V : struct
	{
		readonly List<RenderWindow<V>> _renderWindows = new List<RenderWindow<V>>();
		RenderWindow<V> _currentRenderWindow;
		ContentViewMode _contentViewMode;
		V _cursorPositionInWorld;
		V _cursorNormalInWorld;
		Vector2 _cursorPositionOnViewportWithoutSnap;
		WorkingPlane<V> _workingPlane;
		readonly HashSet<RenderWindow<V>> _zoomPending = new HashSet<RenderWindow<V>>();

		public SceneViewerHost(ISceneManager<V> sceneManager)
		{
			SceneManager = sceneManager;
		}

		public event EventHandler SceneViewerMouseLeftButtonDown;

		public event EventHandler SceneViewerMouseLeftButtonUp;

		public event EventHandler SceneViewerMouseRightButtonDown;

		public event EventHandler SceneViewerMouseRightButtonUp;

		public event EventHandler SceneViewerMouseMiddleButtonDown;

		public event EventHandler SceneViewerMouseMiddleButtonUp;

		public event EventHandler<MouseWheelEventArgs> SceneViewerMouseWheel;

		public event EventHandler<ValueEventArgs<Key>> SceneViewerKeyDown;

		public event EventHandler<ValueEventArgs<Key>> SceneViewerKeyUp;

		public event EventHandler<ValueEventArgs<RenderWindow<V>>> RenderWindowAdded;

		public event EventHandler<ValueEventArgs<RenderWindow<V>>> RenderWindowRemoved;

		/// <summary>
		/// Raised before the cursor moves, with the name of the property about to change.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanging;

		#region Properties

		public ISceneManager<V> SceneManager { get; }

		/// <summary>
		/// The scene shown.
		/// </summary>
		public ISceneNode<V> Scene
		{
			get => SceneManager?.Scene;
			set
			{
				var oldNode = SceneManager.Scene;
				if (oldNode == value)
				{
					return;
				}
				SceneManager.Scene = value;
				DoOnSceneChanged(oldNode, value);
				OnPropertyChanged(nameof(Scene), value, oldNode);
			}
		}

		public RenderWindow<V>[] RenderWindows => _renderWindows.ToArray();

		public RenderWindow<V> CurrentRenderWindow
		{
			get => _currentRenderWindow;
			private set => SetValue(nameof(CurrentRenderWindow), _currentRenderWindow != value, value, ref _currentRenderWindow);
		}

		public ContentViewMode ContentViewMode
		{
			get => _contentViewMode;
			set
			{
				if (SetValue(nameof(ContentViewMode), _contentViewMode != value, value, ref _contentViewMode))
				{
					OnContentViewModeChanged();
				}
			}
		}

		public V CursorPositionInWorld
		{
			get => _cursorPositionInWorld;
			set
			{
				if (!_cursorPositionInWorld.Equals(value))
				{
					OnPropertyChanging(nameof(CursorPositionInWorld));
					SetValue(nameof(CursorPositionInWorld), true, value, ref _cursorPositionInWorld);
					UpdateCursorNodes();
				}
			}
		}

		public V CursorNormalInWorld
		{
			get => _cursorNormalInWorld;
			set
			{
				if (!_cursorNormalInWorld.Equals(value))
				{
					OnPropertyChanging(nameof(CursorNormalInWorld));
					SetValue(nameof(CursorNormalInWorld), true, value, ref _cursorNormalInWorld);
				}
			}
		}

		public Vector2 CursorPositionOnViewportWithoutSnap
		{
			get => _cursorPositionOnViewportWithoutSnap;
			set
			{
				if (_cursorPositionOnViewportWithoutSnap != value)
				{
					OnPropertyChanging(nameof(CursorPositionOnViewportWithoutSnap));
					SetValue(nameof(CursorPositionOnViewportWithoutSnap), true, value, ref _cursorPositionOnViewportWithoutSnap);
				}
			}
		}

		public WorkingPlane<V> WorkingPlane
		{
			get => _workingPlane;
			set
			{
				var old = _workingPlane;
				if (old == value)
				{
					return;
				}
				if (old != null)
				{
					SceneManager.Root.Children.Remove(old);
				}
				_workingPlane = value;
				if (value != null && value.Parent == null)
				{
					SceneManager.Root.Children.Add(value);
				}
				OnPropertyChanged(nameof(WorkingPlane), value, old);
			}
		}

		#endregion

		#region Render windows

		/// <summary>
		/// A new render window for this host, made by the render window factory.
		/// </summary>
		public virtual RenderWindow<V> CreateRenderWindow()
		{
			return RenderWindowFactory<V>.Instance.CreateRenderWindow(this);
		}

		/// <summary>
		/// Adds a render window made by <see cref="CreateRenderWindow()"/>.
		/// </summary>
		public void AddRenderWindow()
		{
			AddRenderWindow(CreateRenderWindow());
		}

		public void AddRenderWindow(RenderWindow<V> renderWindow)
		{
			if (renderWindow == null || _renderWindows.Contains(renderWindow))
			{
				return;
			}
			DoAddRenderWindow(renderWindow);
			OnPropertyChanged(nameof(RenderWindows));
			RenderWindowAdded?.Invoke(this, new ValueEventArgs<RenderWindow<V>>(renderWindow));
		}

		public void RemoveRenderWindow(RenderWindow<V> renderWindow)
		{
			if (renderWindow == null || !_renderWindows.Contains(renderWindow))
			{
				return;
			}
			DoRemoveRenderWindow(renderWindow);
			OnPropertyChanged(nameof(RenderWindows));
			RenderWindowRemoved?.Invoke(this, new ValueEventArgs<RenderWindow<V>>(renderWindow));
		}

		/// <summary>
		/// Puts the render window in the host: its viewer shows the scene manager of the host, its
		/// overlay gets a scene of its own with the cursor.
		/// </summary>
		protected virtual void DoAddRenderWindow(RenderWindow<V> renderWindow)
		{
			_renderWindows.Add(renderWindow);
			if (renderWindow.SceneViewer is SceneViewer<V> sceneViewer)
			{
				sceneViewer.SceneManager = SceneManager;
			}
			if (renderWindow.SceneViewer2D is SceneViewer<Vector2> sceneViewer2D && sceneViewer2D.SceneManager == null)
			{
				var overlay = new SceneManager<Vector2>();
				overlay.Scene = new SceneNode<Vector2>();
				var cursor = CreateDefaultCursorNode();
				if (cursor != null)
				{
					overlay.Root.Children.Add(cursor);
				}
				sceneViewer2D.SceneManager = overlay;
			}
			if (renderWindow.Host != null)
			{
				renderWindow.Host.PropertyChanged += OnRenderWindowHostPropertyChanged;
				if (renderWindow.Host is UIElement element)
				{
					element.MouseMove += OnHostMouseMove;
					element.MouseDown += OnHostMouseDown;
					element.MouseUp += OnHostMouseUp;
					element.MouseWheel += OnHostMouseWheel;
				}
				Update2DCameraWidth(renderWindow, renderWindow.Host.Size.Width);
			}
			if ((_contentViewMode & ContentViewMode.ZoomOnLoad) != 0)
			{
				_zoomPending.Add(renderWindow);
				TryAutoZoom(renderWindow);
			}
			CurrentRenderWindow ??= renderWindow;
		}

		protected virtual void DoRemoveRenderWindow(RenderWindow<V> renderWindow)
		{
			_renderWindows.Remove(renderWindow);
			_zoomPending.Remove(renderWindow);
			if (renderWindow.Host != null)
			{
				renderWindow.Host.PropertyChanged -= OnRenderWindowHostPropertyChanged;
				if (renderWindow.Host is UIElement element)
				{
					element.MouseMove -= OnHostMouseMove;
					element.MouseDown -= OnHostMouseDown;
					element.MouseUp -= OnHostMouseUp;
					element.MouseWheel -= OnHostMouseWheel;
				}
			}
			if (renderWindow.SceneViewer is SceneViewer<V> sceneViewer)
			{
				sceneViewer.SceneManager = null;
			}
			if (CurrentRenderWindow == renderWindow)
			{
				CurrentRenderWindow = _renderWindows.FirstOrDefault();
			}
		}

		/// <summary>
		/// Called when the size or the readiness of the surface of a render window changed.
		/// </summary>
		protected virtual void OnRenderWindowHostPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var renderWindow = _renderWindows.FirstOrDefault(w => w.Host == sender);
			if (renderWindow == null)
			{
				return;
			}
			if (e.PropertyName == nameof(IRenderWindowHost.Size))
			{
				Update2DCameraWidth(renderWindow, renderWindow.Host.Size.Width);
			}
			if (e.PropertyName == nameof(IRenderWindowHost.Size) || e.PropertyName == nameof(IRenderWindowHost.IsReady))
			{
				TryAutoZoom(renderWindow);
			}
		}

		/// <summary>
		/// Gives the camera of the overlay the width of the surface, so that the overlay is drawn
		/// in pixels.
		/// </summary>
		protected void Update2DCameraWidth(RenderWindow<V> renderWindow, double width)
		{
			if (renderWindow?.SceneViewer2D?.Camera is CameraNode2D camera && width > 0)
			{
				camera.Width = width;
			}
		}

		/// <summary>
		/// The node of the overlay that marks the cursor; null for none.
		/// </summary>
		protected virtual ISceneNode<Vector2> CreateDefaultCursorNode()
		{
			var material = new PointMaterial<Vector2>(8.0, PointMaterial<Vector2>.Shapes.Square, new ColorBrush(Colors.Black));
			return new GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D2.Point, Vector2>(new LorsaRa.Math.LinearAlgebra.Geometry.D2.Point(Vector2.Zero), material) { Tag = CursorTag };
		}

		static readonly object CursorTag = new object();

		/// <summary>
		/// The node that marks the cursor in the overlay of the current render window; null when
		/// there is none.
		/// </summary>
		public ISceneNode<Vector2> CursorNode => CurrentRenderWindow?.SceneViewer2D?.SceneManager?.Root.Children.FirstOrDefault(n => n.Tag == CursorTag);

		/// <summary>
		/// Zooms the camera of <paramref name="renderWindow"/> to the visible scene.
		/// </summary>
		protected virtual void AutoZoom(RenderWindow<V> renderWindow)
		{
			var box = Scene?.VisibleGlobalBoundingBox;
			if (box != null)
			{
				renderWindow.SceneViewer.Zoom(box, SizeModes3D.Fit, renderWindow.Host?.AspectRatio ?? 1.0);
			}
		}

		void TryAutoZoom(RenderWindow<V> renderWindow)
		{
			if (_zoomPending.Contains(renderWindow) && Scene != null && renderWindow.Host != null && renderWindow.Host.IsReady)
			{
				_zoomPending.Remove(renderWindow);
				AutoZoom(renderWindow);
			}
		}

		protected virtual void OnContentViewModeChanged()
		{
		}

		/// <summary>
		/// Called when the scene was replaced.
		/// </summary>
		protected virtual void DoOnSceneChanged(ISceneNode<V> oldNode, ISceneNode<V> newNode)
		{
			if ((_contentViewMode & ContentViewMode.ZoomOnLoad) != 0)
			{
				foreach (var renderWindow in _renderWindows)
				{
					_zoomPending.Add(renderWindow);
					TryAutoZoom(renderWindow);
				}
			}
		}

		#endregion

		#region Cursor

		public void RayFromCursorToWorld(out V start, out V direction)
		{
			start = default;
			direction = default;
			var viewportToWorld = CurrentRenderWindow?.SceneViewer.ViewportToWorld;
			if (viewportToWorld is ITransformation<Vector3, double> transformation3)
			{
				LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(transformation3, _cursorPositionOnViewportWithoutSnap, out Vector3 s, out Vector3 d);
				start = (V)(object)s;
				direction = (V)(object)d;
			}
			else if (viewportToWorld is ITransformation<Vector2, double> transformation2)
			{
				start = (V)(object)transformation2.TransformPoint(_cursorPositionOnViewportWithoutSnap);
			}
		}

		/// <summary>
		/// Moves the cursor nodes of the overlays to the cursor.
		/// </summary>
		void UpdateCursorNodes()
		{
			foreach (var renderWindow in _renderWindows)
			{
				var overlay = renderWindow.SceneViewer2D;
				var cursor = overlay?.SceneManager?.Root.Children.FirstOrDefault(n => n.Tag == CursorTag);
				var worldToViewport = renderWindow.SceneViewer.WorldToViewport;
				var viewportToOverlay = overlay?.ViewportToWorld;
				if (cursor == null || worldToViewport == null || viewportToOverlay == null)
				{
					continue;
				}
				var viewport = worldToViewport.TransformPoint(_cursorPositionInWorld);
				var position = viewport is Vector3 v3 ? v3.X12 : viewport is Vector2 v2 ? v2 : Vector2.Zero;
				var p = viewportToOverlay.TransformPoint(position);
				cursor.Transformation = MatrixD2.Translation(p.X1, p.X2);
			}
		}

		void OnHostMouseMove(object sender, MouseEventArgs e)
		{
			var renderWindow = _renderWindows.FirstOrDefault(w => w.Host == sender);
			if (renderWindow == null)
			{
				return;
			}
			CurrentRenderWindow = renderWindow;
			var element = (UIElement)sender;
			var position = e.GetPosition(element);
			double scale = renderWindow.Host is FrameworkElement f && f.ActualWidth > 0 ? renderWindow.Host.Size.Width / f.ActualWidth : 1.0;
			CursorPositionOnViewportWithoutSnap = new Vector2(position.X * scale, position.Y * scale);
		}

		void OnHostMouseDown(object sender, MouseButtonEventArgs e)
		{
			CurrentRenderWindow = _renderWindows.FirstOrDefault(w => w.Host == sender) ?? CurrentRenderWindow;
			(sender as UIElement)?.Focus();
			switch (e.ChangedButton)
			{
				case MouseButton.Left:
					SceneViewerMouseLeftButtonDown?.Invoke(this, e);
					break;
				case MouseButton.Right:
					SceneViewerMouseRightButtonDown?.Invoke(this, e);
					break;
				case MouseButton.Middle:
					SceneViewerMouseMiddleButtonDown?.Invoke(this, e);
					break;
			}
		}

		void OnHostMouseUp(object sender, MouseButtonEventArgs e)
		{
			switch (e.ChangedButton)
			{
				case MouseButton.Left:
					SceneViewerMouseLeftButtonUp?.Invoke(this, e);
					break;
				case MouseButton.Right:
					SceneViewerMouseRightButtonUp?.Invoke(this, e);
					break;
				case MouseButton.Middle:
					SceneViewerMouseMiddleButtonUp?.Invoke(this, e);
					break;
			}
		}

		void OnHostMouseWheel(object sender, MouseWheelEventArgs e)
		{
			CurrentRenderWindow = _renderWindows.FirstOrDefault(w => w.Host == sender) ?? CurrentRenderWindow;
			SceneViewerMouseWheel?.Invoke(this, e);
		}

		/// <summary>
		/// Presses the left button of the mouse over the current render window, as the user
		/// would: the observers take it as the mouse's own.
		/// </summary>
		public void OnSceneViewerMouseLeftButtonDown()
		{
			SceneViewerMouseLeftButtonDown?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Releases the left button of the mouse over the current render window.
		/// </summary>
		public void OnSceneViewerMouseLeftButtonUp()
		{
			SceneViewerMouseLeftButtonUp?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Clicks with the left button at the cursor: pressed, then released.
		/// </summary>
		public void OnSceneViewerMouseLeftButtonClick()
		{
			OnSceneViewerMouseLeftButtonDown();
			OnSceneViewerMouseLeftButtonUp();
		}

		/// <summary>
		/// Presses <paramref name="key"/> in the scene, as when the render window has the focus:
		/// for an editor beside the scene that passes its keys on.
		/// </summary>
		public void OnSceneViewerKeyDown(Key key)
		{
			SceneViewerKeyDown?.Invoke(this, new ValueEventArgs<Key>(key));
		}

		/// <summary>
		/// Releases <paramref name="key"/> in the scene.
		/// </summary>
		public void OnSceneViewerKeyUp(Key key)
		{
			SceneViewerKeyUp?.Invoke(this, new ValueEventArgs<Key>(key));
		}

		void OnPropertyChanging(string propertyName)
		{
			PropertyChanging?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		/// <summary>
		/// The name of the calling member, for the notifications of the properties.
		/// </summary>
		protected static string MemberName([CallerMemberName] string memberName = null)
		{
			return memberName;
		}

		/// <summary>
		/// Removes the render windows and frees their viewers.
		/// </summary>
		public virtual void Dispose()
		{
			foreach (var renderWindow in _renderWindows.ToArray())
			{
				RemoveRenderWindow(renderWindow);
				(renderWindow.SceneViewer as IDisposable)?.Dispose();
				(renderWindow.SceneViewer2D as IDisposable)?.Dispose();
			}
		}
	}

	/// <summary>
	/// A scene viewer host that edits its scene with observers: the factories that add nodes, the
	/// manipulators, the selectors and the snapper.
	/// </summary>
	public class SceneEditorHost<V> : SceneViewerHost<V>
		where V : struct
	{
		public SceneEditorHost(ISceneManager<V> sceneManager)
			: base(sceneManager)
		{
		}

		/// <summary>
		/// The tools working on the scene.
		/// </summary>
		public NotifyChangeList<ObserverBase<V>> Observers { get; } = new NotifyChangeList<ObserverBase<V>>();

		/// <summary>
		/// The observers that add nodes.
		/// </summary>
		public IEnumerable<LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<V>> Factories => Observers.OfType<LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<V>>();

		/// <summary>
		/// Values the tools put aside while one of them works and take back after.
		/// </summary>
		public ModellingHelper ModellingHelper { get; } = new ModellingHelper();
	}

	/// <summary>
	/// Values put aside under a key, taken back last in first out.
	/// </summary>
	public class ModellingHelper
	{
		readonly Dictionary<string, Stack<object>> _values = new Dictionary<string, Stack<object>>();

		public void PushValue<T>(string key, T value)
		{
			if (!_values.TryGetValue(key, out var stack))
			{
				_values[key] = stack = new Stack<object>();
			}
			stack.Push(value);
		}

		/// <summary>
		/// The value put aside last under <paramref name="key"/>, taken away; the default of
		/// <typeparamref name="T"/> when there is none.
		/// </summary>
		public T PopValue<T>(string key)
		{
			return TryPopValue(key, out T value) ? value : default;
		}

		public bool TryPopValue<T>(string key, out T value)
		{
			if (_values.TryGetValue(key, out var stack) && stack.Count > 0 && (stack.Peek() is T || stack.Peek() == null))
			{
				value = (T)stack.Pop();
				return true;
			}
			value = default;
			return false;
		}
	}

	/// <summary>
	/// Makes the render windows of the hosts: a method for each context a host asks for, and a
	/// default one.
	/// </summary>
	public class RenderWindowFactory<V>
		where V : struct
	{
		RenderWindowFactory()
		{
		}

		public static RenderWindowFactory<V> Instance { get; } = new RenderWindowFactory<V>();

		/// <summary>
		/// Makes the render windows of the contexts without a method of their own.
		/// </summary>
		public Func<ISceneViewerHost<V>, RenderWindow<V>> DefaultImplementation { get; set; }

		public IDictionary<string, Func<ISceneViewerHost<V>, RenderWindow<V>>> Implementations { get; } = new Dictionary<string, Func<ISceneViewerHost<V>, RenderWindow<V>>>();

		/// <summary>
		/// A render window for <paramref name="host"/> in <paramref name="context"/>; null when
		/// there is no method for it or the method makes none.
		/// </summary>
		public RenderWindow<V> CreateRenderWindow(ISceneViewerHost<V> host, string context = null)
		{
			if (context != null && Implementations.TryGetValue(context, out var implementation))
			{
				return implementation(host);
			}
			return DefaultImplementation?.Invoke(host);
		}
	}
}

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// A scene viewer host of the space.
	/// </summary>
	public class SceneViewerHost : SceneViewerHost<Vector3>
	{
		public SceneViewerHost(ISceneManager<Vector3> sceneManager)
			: base(sceneManager)
		{
		}
	}

	/// <summary>
	/// A scene editor host of the space, with a scene manager of its own and a working plane.
	/// </summary>
	public class SceneEditorHost : SceneEditorHost<Vector3>
	{
		public SceneEditorHost()
			: base(new SceneManager())
		{
			WorkingPlane = new LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane(new LorsaRa.Modelling.WorkingPlane.D3.Plane());
		}
	}
}
