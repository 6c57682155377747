using System;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.WPF.Scene
{
	/// <summary>
	/// A control that shows a scene in a render window of its own making, with the view modes it
	/// is given.
	/// </summary>
	public class DefaultSceneViewer : ContentControl, IWeakEventListener, IDisposable
	{
		public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(nameof(Scene), typeof(ISceneNode<Vector3>), typeof(DefaultSceneViewer),
			new PropertyMetadata(null, (d, e) => ((DefaultSceneViewer)d)._host.Scene = (ISceneNode<Vector3>)e.NewValue));

		readonly Host _host;

		/// <param name="fitContent">True zooms the render windows to the scene when it is set.</param>
		public DefaultSceneViewer(bool fitContent)
		{
			_host = new Host(this);
			if (fitContent)
			{
				_host.ContentViewMode = ContentViewMode.ZoomOnLoad;
			}
		}

		public ISceneNode<Vector3> Scene
		{
			get => (ISceneNode<Vector3>)GetValue(SceneProperty);
			set => SetValue(SceneProperty, value);
		}

		/// <summary>
		/// The view mode of the render windows made from now on.
		/// </summary>
		public ISceneViewMode<Vector3> SceneViewMode { get; set; }

		public ISceneViewMode<Vector2> SceneViewMode2D { get; set; }

		public RenderWindow<Vector3> CurrentRenderWindow => _host.CurrentRenderWindow;

		/// <summary>
		/// Adds a render window made by <see cref="CreateRenderWindow"/> and shows it.
		/// </summary>
		public void AddRenderWindow()
		{
			var renderWindow = CreateRenderWindow();
			if (renderWindow == null)
			{
				return;
			}
			_host.AddRenderWindow(renderWindow);
			Content = renderWindow.Host as FrameworkElement;
		}

		/// <summary>
		/// A render window for the control; null for none.
		/// </summary>
		protected virtual RenderWindow<Vector3> CreateRenderWindow()
		{
			return RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(_host);
		}

		/// <summary>
		/// The node of the overlay that marks the cursor; null for none.
		/// </summary>
		protected virtual ISceneNode<Vector2> CreateDefaultCursorNode()
		{
			return _host.CreateBaseCursorNode();
		}

		/// <summary>
		/// Handles an event listened to weakly; false when it was not handled.
		/// </summary>
		protected virtual bool DoReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			return false;
		}

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			return DoReceiveWeakEvent(managerType, sender, e);
		}

		/// <summary>
		/// Removes the render windows.
		/// </summary>
		public void Dispose()
		{
			Content = null;
			_host.Dispose();
		}

		sealed class Host : SceneViewerHost<Vector3>
		{
			readonly DefaultSceneViewer _owner;

			public Host(DefaultSceneViewer owner)
				: base(new LorsaRa.Modelling.Scene.D3.SceneManager())
			{
				_owner = owner;
			}

			public override RenderWindow<Vector3> CreateRenderWindow()
			{
				return _owner.CreateRenderWindow();
			}

			protected override ISceneNode<Vector2> CreateDefaultCursorNode()
			{
				return _owner.CreateDefaultCursorNode();
			}

			public ISceneNode<Vector2> CreateBaseCursorNode()
			{
				return base.CreateDefaultCursorNode();
			}
		}
	}
}
