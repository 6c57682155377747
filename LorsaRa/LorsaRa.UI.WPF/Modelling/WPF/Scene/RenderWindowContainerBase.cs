using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace LorsaRa.Modelling.WPF.Scene
{
	/// <summary>
	/// A control showing the render windows of a scene viewer host.
	/// </summary>
	public abstract class RenderWindowContainerBase<V> : ContentControl, IWeakEventListener
		where V : struct
	{
		public static readonly DependencyProperty SceneViewerHostProperty = DependencyProperty.Register(nameof(SceneViewerHost), typeof(ISceneViewerHost<V>), typeof(RenderWindowContainerBase<V>),
			new PropertyMetadata(null, (d, e) => ((RenderWindowContainerBase<V>)d).OnSceneViewerHostChanged((ISceneViewerHost<V>)e.OldValue, (ISceneViewerHost<V>)e.NewValue)));

		protected RenderWindowContainerBase()
		{
			Focusable = true;
		}

		/// <summary>
		/// The host whose render windows are shown.
		/// </summary>
		public ISceneViewerHost<V> SceneViewerHost
		{
			get => (ISceneViewerHost<V>)GetValue(SceneViewerHostProperty);
			set => SetValue(SceneViewerHostProperty, value);
		}

		protected virtual void OnSceneViewerHostChanged(ISceneViewerHost<V> oldHost, ISceneViewerHost<V> newHost)
		{
			if (oldHost != null)
			{
				oldHost.RenderWindowAdded -= OnRenderWindowAddedHandler;
				oldHost.RenderWindowRemoved -= OnRenderWindowRemovedHandler;
				PropertyChangedEventManager.RemoveListener(oldHost, this, nameof(SceneViewerHost<V>.ContentViewMode));
				foreach (var renderWindow in oldHost.RenderWindows)
				{
					OnRenderWindowRemovedHandler(oldHost, new ValueEventArgs<RenderWindow<V>>(renderWindow));
				}
			}
			if (newHost != null)
			{
				newHost.RenderWindowAdded += OnRenderWindowAddedHandler;
				newHost.RenderWindowRemoved += OnRenderWindowRemovedHandler;
				PropertyChangedEventManager.AddListener(newHost, this, nameof(SceneViewerHost<V>.ContentViewMode));
			}
		}

		void OnRenderWindowAddedHandler(object sender, ValueEventArgs<RenderWindow<V>> e)
		{
			if (e.Value?.Host is FrameworkElement element)
			{
				element.SizeChanged += OnHostSizeChanged;
			}
			OnRenderWindowAdded(sender, e);
		}

		void OnRenderWindowRemovedHandler(object sender, ValueEventArgs<RenderWindow<V>> e)
		{
			if (e.Value?.Host is FrameworkElement element)
			{
				element.SizeChanged -= OnHostSizeChanged;
			}
			OnRenderWindowRemoved(sender, e);
		}

		void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
		{
			OnInvalidateMeasure(sender, e);
		}

		/// <summary>
		/// Puts the surface of a render window added to the host in the control.
		/// </summary>
		protected abstract void OnRenderWindowAdded(object sender, ValueEventArgs<RenderWindow<V>> e);

		protected abstract void OnRenderWindowRemoved(object sender, ValueEventArgs<RenderWindow<V>> e);

		/// <summary>
		/// Called when the surface of a render window changed its size.
		/// </summary>
		protected virtual void OnInvalidateMeasure(object sender, EventArgs e)
		{
			InvalidateMeasure();
		}

		protected virtual void OnHostContentViewModeChanged(ContentViewMode contentViewMode)
		{
		}

		/// <summary>
		/// Lets the mouse reach the render windows again after a drag held it.
		/// </summary>
		public void EnableMouseEvents()
		{
			if (IsMouseCaptured)
			{
				ReleaseMouseCapture();
			}
			foreach (var renderWindow in SceneViewerHost?.RenderWindows ?? new RenderWindow<V>[0])
			{
				(renderWindow.Host as UIElement)?.ReleaseMouseCapture();
			}
		}

		protected virtual void DoReceiveWeakEvent(object sender, EventArgs e)
		{
			if (sender == SceneViewerHost && e is PropertyChangedEventArgs args && args.PropertyName == nameof(SceneViewerHost<V>.ContentViewMode) && sender is SceneViewerHost<V> host)
			{
				OnHostContentViewModeChanged(host.ContentViewMode);
			}
		}

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			DoReceiveWeakEvent(sender, e);
			return true;
		}
	}

	/// <summary>
	/// A control showing the current render window of a scene viewer host of the space; it asks
	/// the host for a render window of its context when the host has none.
	/// </summary>
	public class SingleRenderWindowContainer3D : RenderWindowContainerBase<Vector3>
	{
		public SingleRenderWindowContainer3D()
			: this(null)
		{
		}

		/// <param name="renderWindowContext">The context the render window is made for by the render window factory.</param>
		public SingleRenderWindowContainer3D(string renderWindowContext)
		{
			RenderWindowContext = renderWindowContext;
		}

		public string RenderWindowContext { get; }

		protected override void OnSceneViewerHostChanged(ISceneViewerHost<Vector3> oldHost, ISceneViewerHost<Vector3> newHost)
		{
			base.OnSceneViewerHostChanged(oldHost, newHost);
			if (newHost == null)
			{
				return;
			}
			if (newHost.CurrentRenderWindow != null)
			{
				AddRenderWindowHostToUI(newHost.CurrentRenderWindow);
			}
			else if (newHost is SceneViewerHost<Vector3> host)
			{
				host.AddRenderWindow(RenderWindowContext == null ? host.CreateRenderWindow() : RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(host, RenderWindowContext));
			}
		}

		protected override void OnRenderWindowAdded(object sender, ValueEventArgs<RenderWindow<Vector3>> e)
		{
			if (Content == null || SceneViewerHost?.CurrentRenderWindow == e.Value)
			{
				AddRenderWindowHostToUI(e.Value);
			}
		}

		protected override void OnRenderWindowRemoved(object sender, ValueEventArgs<RenderWindow<Vector3>> e)
		{
			if (Content == e.Value?.Host)
			{
				Content = null;
			}
		}

		/// <summary>
		/// Shows the surface of <paramref name="renderWindow"/>.
		/// </summary>
		protected virtual void AddRenderWindowHostToUI(RenderWindow<Vector3> renderWindow)
		{
			if (renderWindow?.Host is FrameworkElement element)
			{
				if (element.Parent is ContentControl parent && parent != this)
				{
					parent.Content = null;
				}
				else if (element.Parent is Panel panel)
				{
					panel.Children.Remove(element);
				}
				Content = element;
			}
		}
	}
}
