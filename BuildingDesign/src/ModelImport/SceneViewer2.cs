/*
 * Shows one scene read from a compressed XML file. SetValue is told whether the name changed, and
 * DoOnPropertyChanged answers "SceneFileName" by replacing Scene with the first 3D scene node read
 * from that file, or with null for an empty name. Unlike SceneViewer it adds no windows in its
 * constructor and draws no dimensions; DoCreateRenderWindow gives each window a perspective
 * camera.
 */
using System.Linq;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Sharpdx.Direct3D9;

namespace BuildingDesign.ModelImport;

public class SceneViewer2 : SceneViewerHost
{
	private string _sceneFileName;

	public SceneViewer2() : base(new SceneManager())
	{
		ContentViewMode = ContentViewMode.MultiRenderWindow;
	}

	public string SceneFileName
	{
		get { return _sceneFileName; }
		set { SetValue("SceneFileName", _sceneFileName != value, value, ref _sceneFileName); }
	}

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
		sceneViewer3D.Camera = new PerspectiveCameraNode(Vector3.Zero, new Vector3(-0.55, 0.4, -1), Vector3.E2, 45, 0.125, 1000);

		return new RenderWindow<Vector3>(renderControl, sceneViewer3D, sceneViewer2D);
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
		// Zooms on the real visible box, not a cube, with a 0.2 argument where SceneViewer's
		// perspective window uses 0.1.
		renderWindow.SceneViewer.Camera.Zoom(visibleGlobalBoundingBox, new Vector3(0.2, 0.2, 0.2), SizeModes3D.XYZ, aspectRatio);
	}
	protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
	{
		base.DoOnPropertyChanged(propertyName, newValue, oldValue);

		if (propertyName == "SceneFileName")
		{
			var fileName = newValue as string;
			// A null or empty name clears the scene without opening any file.
			if (string.IsNullOrEmpty(fileName))
			{
				Scene = null;
				return;
			}
			// The three initializators are registered before Query so the reader can build the
			// basic, math and modelling types stored in the file; the source is disposed after the
			// first node is taken, and nothing here catches a failed read.
			using (var reader = new LorsaRa.Data.CompressedXmlDataSource(LorsaRa.Data.CompressedXmlDataSource.WriteFormat.Xml, fileName))
			{
				reader.Reader.Initializators.Add(reader =>
				{
					LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
				});

				reader.Reader.Initializators.Add(reader =>
				{
					LorsaRa.Math.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				});

				reader.Reader.Initializators.Add(reader =>
				{
					LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				});

				// Scene becomes null when the query returns null or no node.
				Scene = reader.Query<ISceneNode<Vector3>>()?.FirstOrDefault();
			}
		}
	}
}
