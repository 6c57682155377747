/*
 * Shows the current scene in up to four render windows, three with orthographic front, left and
 * bottom cameras and one with a perspective camera, and draws the scene's bounding-box dimensions
 * in each. The constructor builds the windows through CreateRenderWindow and pairs each added one
 * with a DimensionsHelper. AutoZoom and host Size or IsReady changes both end in DoUpdateOverlay,
 * which finds that window's helper and deploys a fresh batch from GetDimensionsData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Sharpdx.Direct3D9;

namespace BuildingDesign.ModelImport;

public class SceneViewer : SceneViewerHost
{
	/// <summary>
	/// One helper per window actually added, matched by its RenderWindow in DoUpdateOverlay; a
	/// window without a helper gets no dimensions.
	/// </summary>
	private List<DimensionsHelper> _dimensionHelpers;

	public SceneViewer() : base(new SceneManager())
	{
		ContentViewMode = ContentViewMode.MultiRenderWindow;
		_dimensionHelpers = new List<DimensionsHelper>();
		// Each window is added before the next is created, so on every pass CreateRenderWindow
		// sees the windows already held; a null window is skipped and gets no helper.
		for (int i = 0; i < 4; i++)
		{
			var renderWindow = CreateRenderWindow();
			if (renderWindow != null)
			{
				AddRenderWindow(renderWindow);

				_dimensionHelpers.Add(new DimensionsHelper(renderWindow));
			}
		}
	}

	/// <summary>
	/// Returns null when no project is open; otherwise builds a white Direct3D 9 control without a
	/// depth surface, a 2D viewer and a 3D viewer from the project's 3D view mode cloned or
	/// defaulted. No 3D camera is set here.
	/// </summary>
	public static RenderWindow<Vector3> DoCreateRenderWindow(SceneViewerHost<Vector3> sceneViewerControl)
	{
		var _project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
		if (TypeHelper.IsNull(_project))
		{
			return null;
		}

		var viewMode3D = LorsaRa.Common.Helper.CloneOrDefault(Project.Helper.ViewMode3D(_project), default(Project.ViewMode.ViewMode3D));
		viewMode3D.SetViewGeometry();

		var direct3DContainer = Project.D3D9Helper.Direct3DContainer;
		var deviceContainer = Project.D3D9Helper.DeviceContainer;

		var renderControl = new SharpDXControl(direct3DContainer, deviceContainer);

		renderControl.BackgroundColor = LorsaRa.Common.Colors.Colors.White;
		renderControl.InitializeDepthSurface = false;

		var sceneViewer2D = new BVSharpDXD2.SceneViewer(Project.Helper.CreateSceneViewMode2D());
		sceneViewer2D.Camera = new BDSceneNodeD2.CameraNode(0.5);

		var sceneViewer3D = new BVSharpDXD3.SceneViewer(viewMode3D);

		return new RenderWindow<Vector3>(renderControl, sceneViewer3D, sceneViewer2D);
	}
	public override RenderWindow<Vector3> CreateRenderWindow()
	{
		var renderWindow = RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(this, "RenderWindowWithWhiteBackground");
		if (renderWindow == default(RenderWindow<Vector3>))
		{
			return null;
		}

		ProjectionCameraNode cameraNode = null;
		// The camera follows how many windows are already held: 0 gives Front, 1 Left, 2 Bottom
		// (all orthographic), 3 or more a perspective camera with a 45 angle argument.
		if (RenderWindows.Length == 0)
		{
			cameraNode = new OrthographicCameraNode(Vector3.Zero, new Vector3(-0.55, 0.4, -1), Vector3.E2, 0.5, 0.125, 1000);
			Project.Helper.SetCameraView(cameraNode, CameraView.Front);
		}
		else if (RenderWindows.Length == 1)
		{
			cameraNode = new OrthographicCameraNode(Vector3.Zero, new Vector3(-0.55, 0.4, -1), Vector3.E2, 0.5, 0.125, 1000);
			Project.Helper.SetCameraView(cameraNode, CameraView.Left);
		}
		else if (RenderWindows.Length == 2)
		{
			cameraNode = new OrthographicCameraNode(Vector3.Zero, new Vector3(-0.55, 0.4, -1), Vector3.E2, 0.5, 0.125, 1000);
			Project.Helper.SetCameraView(cameraNode, CameraView.Bottom);
		}
		else
		{
			cameraNode = new PerspectiveCameraNode(Vector3.Zero, new Vector3(-0.55, -0.4, -1), Vector3.E2, 45, 0.125, 1000);
		}
		renderWindow.SceneViewer.Camera = cameraNode;

		return renderWindow;
	}

	protected override void OnRenderWindowHostPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		base.OnRenderWindowHostPropertyChanged(sender, e);
		// Every ready window is refreshed, not only the one whose host raised the event, and only
		// on Size or IsReady; the 2D camera width tracks the host width before the dimensions are
		// rebuilt.
		foreach (var renderWindow in RenderWindows)
		{
			if (renderWindow is not null)
			{
				var host = renderWindow.Host;
				if (host.IsReady)
				{
					string propertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);
					if (propertyName == "Size" || propertyName == "IsReady")
					{
						Update2DCameraWidth(renderWindow, renderWindow.Host.Size.Width);
						DoUpdateOverlay(renderWindow);
					}
				}
			}
		}
	}
	protected override ISceneNode<Vector2> CreateDefaultCursorNode()
	{
		return null;
	}

	protected override void AutoZoom(RenderWindow<Vector3> renderWindow)
	{
		var rootNode = Scene;
		if (TypeHelper.IsNull(rootNode))
		{
			return;
		}

		var visibleGlobalBoundingBox = rootNode.VisibleGlobalBoundingBox;
		if (visibleGlobalBoundingBox == null)
		{
			return;
		}

		double aspectRatio = renderWindow.Host.AspectRatio;
		// The first three windows, and a window not found (IndexOf gives -1), zoom on a cube whose
		// half size is the box's largest half extent, e.g. half sizes (2, 1, 0.5) become (2, 2,
		// 2), so each orthographic view frames the same cube whatever axis it looks along.
		if (Array.IndexOf(RenderWindows, renderWindow) < 3)
		{
			visibleGlobalBoundingBox = new LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox(visibleGlobalBoundingBox.Position, new Vector3(visibleGlobalBoundingBox.HalfSize.MaxComponent));
			renderWindow.SceneViewer.Camera.Zoom(visibleGlobalBoundingBox, new Vector3(0.45), SizeModes3D.XYZ, aspectRatio);
		}
		else
		{
			renderWindow.SceneViewer.Camera.Zoom(visibleGlobalBoundingBox, new Vector3(0.1, 0.1, 0.1), SizeModes3D.XYZ, aspectRatio);
		}
		DoUpdateOverlay(renderWindow);
	}

	private void DoUpdateOverlay(RenderWindow<Vector3> renderWindow)
	{
		var dimensionsHelper = _dimensionHelpers.FirstOrDefault(d => d.RenderWindow == renderWindow);
		if (dimensionsHelper == null)
		{
			return;
		}

		// Old dimensions are always cleared, so a scene without a bounding box leaves the window
		// with none.
		dimensionsHelper.Clear();
		var dimensionDataBatch = GetDimensionsData();
		if (dimensionDataBatch != null)
		{
			dimensionsHelper.DimensionBatches.Add(dimensionDataBatch);
			dimensionsHelper.DeployDimensions();
		}
	}
	private DimensionDataBatch<Vector3> GetDimensionsData()
	{
		var rootNode = Scene;

		// Uses GlobalBoundingBox rather than the visible box AutoZoom frames; a null scene or box
		// yields a null batch.
		var boundingBox = rootNode?.GlobalBoundingBox;
		if (boundingBox == null)
		{
			return default(DimensionDataBatch<Vector3>);
		}

		var dimensionsData = LorsaRa.Modelling.Dimensions.D3.Helper.CuboidDimensionsData(boundingBox.HalfSize,
			(v) => Report.Helper.FormatDimensionText(v), MatrixD3.Translation(boundingBox.Position)).ToArray();

		return Report.Helper.CreateDimensionBatch(dimensionsData, false, DimensionEnd.Arrow);
	}
}
