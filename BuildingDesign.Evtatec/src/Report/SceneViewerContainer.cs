using System.Windows;

using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;

using BuildingDesign.Report;

namespace BuildingDesign.Evtatec.Report;

/// <summary>
/// Handle callbacks, which are connected to predefined BuildingDesign behaviour.
/// </summary>
public class SceneViewerContainer : SingleRenderWindowContainer3D
{
    /// <summary>
    /// Defines the <see cref="SceneViewerContainer.TopView"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty TopViewProperty = DependencyProperty.Register(nameof(TopView), typeof(bool), typeof(SceneViewerContainer),
        new PropertyMetadata(true));

    /// <summary>
    /// Tells whether to display the top or the front view.
    /// </summary>
    public bool TopView
    {
        get { return (bool)GetValue(TopViewProperty); }
        set { SetValue(TopViewProperty, value); }
    }

    /// <inheritdoc />
    public override void OnPageConnected()
    {
        // A scene viewer is created only when the page is bound to a report item; its Data must be
        // a 3D scene node, otherwise Scene is null.
        if (DataContext is BuildingDesign.Report.Item)
        {
            SceneViewerHost = new SceneViewer
                              {
                                   Item = DataContext as BuildingDesign.Report.Item,
                                   Scene = (DataContext as BuildingDesign.Report.Item).Data as ISceneNode<Vector3>,
                                   TopView = TopView
                              };
        }
        // The host is assigned before the base call so that the base connects it.
        base.OnPageConnected();
    }

    /// <summary>
    /// Create a new instance of SceneViewerContainer.
    /// </summary>
    public SceneViewerContainer()
        : base("EvtatecReportSceneViewer") { }
}
