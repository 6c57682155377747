using System.Windows;
using System.Windows.Documents;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF.Reports;

namespace LorsaRa.Modelling.WPF.Reports
{
	/// <summary>
	/// A render window container of a report page: it shows the render window of its host once
	/// the page showing it is connected.
	/// </summary>
	public class SingleRenderWindowContainer3D : LorsaRa.Modelling.WPF.Scene.SingleRenderWindowContainer3D, IReportControl
	{
		/// <param name="renderWindowContext">The context the render window is made for by the render window factory.</param>
		public SingleRenderWindowContainer3D(string renderWindowContext)
			: base(renderWindowContext)
		{
			Report.AddReportControl(this);
		}

		public virtual void OnFlowDocumentReady()
		{
		}

		/// <summary>
		/// Shows the render window of the host, made for <see cref="LorsaRa.Modelling.WPF.Scene.SingleRenderWindowContainer3D.RenderWindowContext"/>
		/// when the host has none.
		/// </summary>
		public virtual void OnPageConnected()
		{
			if (SceneViewerHost is SceneViewerHost<Vector3> host && host.CurrentRenderWindow == null)
			{
				host.AddRenderWindow(RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(host, RenderWindowContext) ?? host.CreateRenderWindow());
			}
			AddRenderWindowHostToUI(SceneViewerHost?.CurrentRenderWindow);
		}

		public virtual void OnPageDisconnected()
		{
		}
	}

	/// <summary>
	/// A report block showing a scene: once the flow document of the report is ready it makes a
	/// scene viewer host of <see cref="Scene"/>, a render window container of it and a camera that
	/// looks at the content node by the view transformation.
	/// </summary>
	public class SceneViewerContainer3D : Table, IReportControl
	{
		public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(nameof(Scene), typeof(ISceneNode<Vector3>), typeof(SceneViewerContainer3D), new PropertyMetadata(null));

		public static readonly DependencyProperty RenderWindowContextProperty = DependencyProperty.Register(nameof(RenderWindowContext), typeof(string), typeof(SceneViewerContainer3D), new PropertyMetadata("Report"));

		/// <summary>
		/// The height of the view on the page, in device independent units.
		/// </summary>
		const double ViewerHeight = 400.0;

		SceneViewerHost<Vector3> _sceneViewerHost;

		public SceneViewerContainer3D()
		{
			Report.AddReportControl(this);
		}

		public ISceneNode<Vector3> Scene
		{
			get => (ISceneNode<Vector3>)GetValue(SceneProperty);
			set => SetValue(SceneProperty, value);
		}

		/// <summary>
		/// The context the render window is made for by the render window factory.
		/// </summary>
		public string RenderWindowContext
		{
			get => (string)GetValue(RenderWindowContextProperty);
			set => SetValue(RenderWindowContextProperty, value);
		}

		/// <summary>
		/// Builds the view once: a row with the render window container of a new host of the scene.
		/// </summary>
		public virtual void OnFlowDocumentReady()
		{
			if (_sceneViewerHost != null || Scene == null)
			{
				return;
			}
			_sceneViewerHost = CreateSceneViewer();
			_sceneViewerHost.Scene = Scene;
			var container = CreateRenderWindowContainer(_sceneViewerHost, RenderWindowContext);
			container.Height = ViewerHeight;
			var row = new TableRow();
			row.Cells.Add(new TableCell(new BlockUIContainer(container)));
			var rowGroup = new TableRowGroup();
			rowGroup.Rows.Add(row);
			RowGroups.Clear();
			RowGroups.Add(rowGroup);
			(container as IReportControl)?.OnPageConnected();
			var renderWindow = _sceneViewerHost.CurrentRenderWindow;
			if (renderWindow != null)
			{
				renderWindow.SceneViewer.Camera = CreateCamera(GetContentNode());
			}
		}

		/// <summary>
		/// The host showing the scene; a plain one by default.
		/// </summary>
		protected virtual SceneViewerHost<Vector3> CreateSceneViewer()
		{
			return new SceneViewerHost(new SceneManager());
		}

		protected virtual RenderWindowContainerBase<Vector3> CreateRenderWindowContainer(ISceneViewerHost<Vector3> viewer, string renderWindowContext)
		{
			return new SingleRenderWindowContainer3D(renderWindowContext) { SceneViewerHost = viewer };
		}

		/// <summary>
		/// The transformation from the scene into the view; a view from the top by default.
		/// </summary>
		protected virtual ITransformation<Vector3, double> GetViewTransformation(ISceneNode<Vector3> scene)
		{
			return ProjectionCameraNode.CreateViewMatrix(Vector3.E2Negated, Vector3.E3Negated);
		}

		/// <summary>
		/// The node the view is fitted to; the scene by default.
		/// </summary>
		protected virtual ISceneNode<Vector3> GetContentNode()
		{
			return Scene;
		}

		/// <summary>
		/// A camera without perspective through <paramref name="view"/> showing the width
		/// <paramref name="width"/> about the point (<paramref name="x"/>, <paramref name="y"/>) of the view.
		/// </summary>
		protected virtual ICameraNode<Vector3> CreateCamera(double width, double x, double y, ITransformation<Vector3, double> view)
		{
			MatrixD3 viewToScene = view.ToMatrixD3().Inverse;
			Vector3 position = viewToScene.TransformPoint(new Vector3(x, y, 0.0));
			return new OrthographicCameraNode(position, viewToScene.TransformVector(Vector3.E3Negated), viewToScene.TransformVector(Vector3.E2), width, 0.125, 1000.0);
		}

		ICameraNode<Vector3> CreateCamera(ISceneNode<Vector3> contentNode)
		{
			ITransformation<Vector3, double> view = GetViewTransformation(Scene);
			IBoundingBox<Vector3> boundingBox = contentNode?.VisibleGlobalBoundingBox;
			if (boundingBox == null || boundingBox.IsEmpty)
			{
				return CreateCamera(1.0, 0.0, 0.0, view);
			}
			Vector3 min = new Vector3(double.MaxValue), max = new Vector3(double.MinValue);
			foreach (Vector3 corner in boundingBox.Corners)
			{
				Vector3 point = view.TransformPoint(corner);
				Vector3.Min(ref min, point);
				Vector3.Max(ref max, point);
			}
			Vector3 center = (min + max) / 2.0;
			return CreateCamera(System.Math.Max(max.X1 - min.X1, max.X2 - min.X2), center.X1, center.X2, view);
		}
	}
}
