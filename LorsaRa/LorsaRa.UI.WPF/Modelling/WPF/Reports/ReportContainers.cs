using System.Windows;
using System.Windows.Controls;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF.Reports;

namespace LorsaRa.Modelling.WPF.Reports
{
	/// <summary>
	/// The render window container of a report: it shows the render window of its host once the
	/// page holding it is connected.
	/// </summary>
	public class SingleRenderWindowContainer3D : LorsaRa.Modelling.WPF.Scene.SingleRenderWindowContainer3D, IReportControl
	{
		public SingleRenderWindowContainer3D(string renderWindowContext)
			: base(renderWindowContext)
		{
			Report.AddReportControl(this);
		}

		public virtual void OnFlowDocumentReady()
		{
		}

		/// <summary>
		/// Called when the page holding the container is shown: the render window of the host is
		/// put in the container.
		/// </summary>
		public virtual void OnPageConnected()
		{
			var host = SceneViewerHost;
			if (host != null && Content == null)
			{
				OnSceneViewerHostChanged(null, host);
			}
		}
	}

	/// <summary>
	/// Shows a scene in a report, seen along the view of <see cref="GetViewTransformation"/> and
	/// framed on the node of <see cref="GetContentNode"/>.
	/// </summary>
	public class SceneViewerContainer3D : ContentControl, IReportControl
	{
		public static readonly DependencyProperty RenderWindowContextProperty = DependencyProperty.Register("RenderWindowContext", typeof(string), typeof(SceneViewerContainer3D), new PropertyMetadata("Report"));

		public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(nameof(Scene), typeof(ISceneNode<Vector3>), typeof(SceneViewerContainer3D), new PropertyMetadata(null));

		public SceneViewerContainer3D()
		{
			Report.AddReportControl(this);
		}

		/// <summary>
		/// The scene shown.
		/// </summary>
		public ISceneNode<Vector3> Scene
		{
			get => (ISceneNode<Vector3>)GetValue(SceneProperty);
			set => SetValue(SceneProperty, value);
		}

		public virtual void OnFlowDocumentReady()
		{
		}

		/// <summary>
		/// Makes the host of the scene and its render window container, and places the camera.
		/// </summary>
		public virtual void OnPageConnected()
		{
			if (Content != null)
			{
				return;
			}
			var host = CreateSceneViewer();
			if (host == null)
			{
				return;
			}
			host.Scene ??= Scene;
			Content = CreateRenderWindowContainer(host, (string)GetValue(RenderWindowContextProperty));
			var renderWindow = host.CurrentRenderWindow;
			if (renderWindow != null)
			{
				var view = GetViewTransformation(Scene);
				var box = GetContentNode()?.VisibleGlobalBoundingBox;
				double width = 1.0, x = 0.0, y = 0.0;
				if (box != null && view != null)
				{
					var inView = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone(box, view);
					width = 2.0 * inView.HalfSize.X1;
					x = inView.Position.X1;
					y = inView.Position.X2;
				}
				renderWindow.SceneViewer.Camera = CreateCamera(width, x, y, view);
			}
		}

		/// <summary>
		/// The host of the scene.
		/// </summary>
		protected virtual SceneViewerHost<Vector3> CreateSceneViewer()
		{
			return new LorsaRa.Modelling.Scene.D3.SceneViewerHost(new LorsaRa.Modelling.Scene.D3.SceneManager());
		}

		protected virtual RenderWindowContainerBase<Vector3> CreateRenderWindowContainer(ISceneViewerHost<Vector3> viewer, string renderWindowContext)
		{
			return new SingleRenderWindowContainer3D(renderWindowContext) { SceneViewerHost = viewer };
		}

		/// <summary>
		/// From the space of the scene to the space of the view; by default the view from above.
		/// </summary>
		protected virtual ITransformation<Vector3, double> GetViewTransformation(ISceneNode<Vector3> scene)
		{
			return ProjectionCameraNode.CreateViewMatrix(Vector3.E2Negated, Vector3.E3Negated);
		}

		/// <summary>
		/// The node the camera is framed on.
		/// </summary>
		protected virtual ISceneNode<Vector3> GetContentNode()
		{
			return Scene;
		}

		/// <summary>
		/// A camera without perspective showing <paramref name="width"/> of the view around the
		/// point (<paramref name="x"/>, <paramref name="y"/>) of the space of
		/// <paramref name="view"/>.
		/// </summary>
		protected virtual ICameraNode<Vector3> CreateCamera(double width, double x, double y, ITransformation<Vector3, double> view)
		{
			var camera = new OrthographicCameraNode(Vector3.Zero, Vector3.E3Negated, Vector3.E2, width > 0 ? width : 1.0, 0.125, 1000.0);
			var toView = view == null ? MatrixD3.Identity : view.ToMatrixD3();
			camera.Transformation = MatrixD3.Translation(new Vector3(x, y, 500.0)) * toView.Inverse;
			return camera;
		}
	}
}
