using LorsaRa.Modelling.WPF.Reports;
using LorsaRa.Modelling.WPF.Scene;

namespace BuildingDesign.Report;

/// <summary>
/// A <see cref="SingleRenderWindowContainer3D"/> derived container.
/// </summary>
/// <seealso cref="LorsaRa.Modelling.WPF.Reports.SingleRenderWindowContainer3D" />
public class SingleRenderWindowContainer3D : LorsaRa.Modelling.WPF.Reports.SingleRenderWindowContainer3D
	{
	public SingleRenderWindowContainer3D(string renderWindowContext)
		: base(renderWindowContext)
		{
		}

	/// <summary>
	/// Called when the page has been connected.
	/// </summary>
	public override void OnPageConnected()
		{
		base.OnPageConnected();

		// set the scene view content margins; wish we could do it via the definition in the view
		// model, but due to design constraints its not really feasible
		// only do it for a ReportSceneViewerHostBase
		if (SceneViewerHost is ReportSceneViewerHostBase sceneViewer)
			{
				// The padding and overlay are applied only once a render window exists.
				var renderWindow = sceneViewer?.CurrentRenderWindow;
				if (renderWindow != null)
				{
					renderWindow.SceneViewer.Padding = sceneViewer.SceneViewerPadding;
					sceneViewer.UpdateOverlay();
				}
			}
		}
	}
