using System.Windows;
using BuildingDesign.Project;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WPF.Reports;
using LorsaRa.Modelling.WPF.Scene;

namespace BuildingDesign.Report;

/// <summary>
/// A <see cref="SceneViewerContainer3D"/> derived container for displaying a scene view inside
/// the report viewer.
/// </summary>
public class RoomViewerContainer : SceneViewerContainer3D
	{
	#region Attached Properties

	/// <summary>
	/// <see cref="DependencyProperty"/> backing the <see cref="Item"/> property.
	/// </summary>
	public static readonly DependencyProperty ItemProperty =
		DependencyProperty.Register(nameof(Item), typeof(Item),
			typeof(RoomViewerContainer), new PropertyMetadata(null));

	#endregion
	#region Constructors

	/// <summary>
	/// Static constructor.
	/// </summary>
	static RoomViewerContainer() =>
		RenderWindowContextProperty.OverrideMetadata(typeof(RoomViewerContainer),
			new PropertyMetadata("ReportRoomViewer"));

	#endregion
	#region Data Properties

	/// <summary>
	/// Gets or sets the <see cref="Item"/> which controls this viewer.
	/// </summary>
	public Item Item
		{
		get => (Item) GetValue(ItemProperty);
		set => SetValue(ItemProperty, value);
		}

	#endregion
	#region Methods

	/// <inheritdoc/>
	protected override SceneViewerHost<Vector3> CreateSceneViewer()
		{
		var sceneViewer = new RoomViewerHost {Item = Item};
		AddDxfNodesToRoot(sceneViewer);
		return sceneViewer;
		}

	protected void AddDxfNodesToRoot(ReportSceneViewerHostBase sceneViewer)
		{
		// Drawings are added only when the application-wide setting is on; they go to the root, so
		// they show next to the room scene.
		var showDxf = ApplicationSettings.Instance.GetValue<bool>(Helper.ShowDxfDrawingsInReportProperty);

		// Add the Dxf Drawing to the scene
		if (showDxf && Item != null)
			{
			var dxfNodes = BuildingDesign.Project.Helper.FindSemanticPath(
				BuildingDesign.Project.Helper.Scene(Item.Project), "Dxf", false);
			sceneViewer.SceneManager.Root.Children.Add(dxfNodes);
			}
		}

	/// <inheritdoc/>
	protected override RenderWindowContainerBase<Vector3> CreateRenderWindowContainer(
		ISceneViewerHost<Vector3> viewer, string renderWindowContext) =>
		new SingleRenderWindowContainer3D(renderWindowContext) {SceneViewerHost = viewer};

	/// <inheritdoc/>
	protected override ITransformation<Vector3, double> GetViewTransformation(
		LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> scene)
		{
		// Create the view transformation
		if (Item == null)
			return (ITransformation<Vector3, double>)
				ProjectionCameraNode.CreateViewMatrix(Vector3.E2Negated, Vector3.E3Negated);
		// Without an item, the default view is built from fixed axes; with one, the camera view
		// stored on the item is used.
		return Helper.CreateCameraView(Item.Value(Helper.CameraViewProperty));
		}

	/// <inheritdoc/>
	protected override LorsaRa.Modelling.Scene.Nodes.ICameraNode<Vector3> CreateCamera(double width,
		double x, double y, ITransformation<Vector3, double> view)
		{
		// The input view transformation will be replaced by the camera view defined by Revit
		view = GetViewTransformation(Scene);

		// Create the camera
		return base.CreateCamera(width, x, y, view);
		}
	#endregion
	}
