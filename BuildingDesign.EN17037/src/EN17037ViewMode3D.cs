/*
 * Adds EN 17037 insolation-interval display to a 3D view mode. The static constructor registers
 * two dynamic properties that cache a wire viewer and a fill viewer on each ViewMode3D, and the
 * two getter extensions create each viewer on first request and store it there. AddViewModeItems
 * puts a sun-position item and an insolation-interval item into the additional list when they are
 * not already there. The interval item's callback pushes both cached viewers into the mode's
 * geometry viewers buffer.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.EN17037.Viewers.D3D9;
using BuildingDesign.Project.ViewMode;
using LorsaRa.Modelling.Scene.Viewers;
using System.Linq;

namespace BuildingDesign.EN17037;

public static class EN17037ViewMode3D
{
    public const string InsolationIntervals_EN17037ItemId = "InsolationIntervals_EN17037";

    private static readonly DynamicProperty InsolationIntervalWireViewerProperty;

    private static readonly DynamicProperty InsolationIntervalFillViewerProperty;

    static EN17037ViewMode3D()
    {
        // These values are neither cloned nor serialized, so a cloned or loaded view mode carries
        // no viewer until a getter builds one.
        InsolationIntervalWireViewerProperty = DynamicProperty.Register<InsolationIntervalWireViewer>(
            "InsolationIntervalWireViewer_EN17037",
            null,
            true,
            null,
            true);
        InsolationIntervalWireViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.DoNotClone;
        InsolationIntervalWireViewerProperty.SerializeValue = false;

        InsolationIntervalFillViewerProperty = DynamicProperty.Register<InsolationIntervalFillViewer>(
            "InsolationIntervalFillViewer_EN17037",
            null,
            true,
            null,
            true);
        InsolationIntervalFillViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.DoNotClone;
        InsolationIntervalFillViewerProperty.SerializeValue = false;
    }

    public static InsolationIntervalWireViewer GetInsolationIntervalWireViewer(this ViewMode3D viewMode)
    {
        // The as-cast yields null both when nothing is stored and when the stored value has
        // another type, and either case creates and caches a new viewer bound to the project's
        // model.
        var viewer = viewMode.DP[InsolationIntervalWireViewerProperty] as InsolationIntervalWireViewer;
        if (viewer == null)
        {
            viewer = new InsolationIntervalWireViewer(ViewMode3D.ThinLineShader, 55,
                viewMode.ProjectViewModel.Model);
            viewMode.DP.SetValueFast(InsolationIntervalWireViewerProperty, viewer);
        }

        return viewer;
    }

    public static InsolationIntervalFillViewer GetInsolationIntervalFillViewer(this ViewMode3D viewMode)
    {
        var viewer = viewMode.DP[InsolationIntervalFillViewerProperty] as InsolationIntervalFillViewer;
        if (viewer == null)
        {
            viewer = new InsolationIntervalFillViewer(ViewMode3D.FilledVertexColorMeshShader, 50,
                viewMode.ProjectViewModel.Model);
            viewMode.DP.SetValueFast(InsolationIntervalFillViewerProperty, viewer);
        }

        return viewer;
    }

    public static void AddViewModeItems(
        INotifyChangeList<ViewModeItem<Vector3>> viewModeItems,
        INotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems,
        INotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems)
    {
        // The sun-position item is matched by type, so it is added at most once per list.
        if (!additionalViewModeItems.Any(i => i is SunPositionViewModeItem))
        {
            var name = BuildingDesign.Insolation.Properties.Resources.ShowSunPosition;
            // When an item with Id "SunPosition" is already present, the label gets a space and
            // the EN 17037 name appended so the two entries differ.
            if (additionalViewModeItems.Any(i => i.Id == "SunPosition"))
            {
                name += " " + BuildingDesign.EN17037.Properties.Resources.EN17037Name;
            }
            additionalViewModeItems.Add(new SunPositionViewModeItem(name));
        }

        // Same pattern as the sun item, but matched by this module's Id constant.
        if (!additionalViewModeItems.Any(i => i.Id == InsolationIntervals_EN17037ItemId))
        {
            var name = BuildingDesign.Insolation.Properties.Resources.ShowInsolationIntervals;
            if (additionalViewModeItems.Any(i => i.Id == "InsolationIntervals"))
            {
                name += " " + BuildingDesign.EN17037.Properties.Resources.EN17037Name;
            }
            additionalViewModeItems.Add(new ViewModeItem<Vector3>(InsolationIntervals_EN17037ItemId, name, AddViewInsolationInterval));
        }
    }

    private static void AddViewInsolationInterval(ViewMode3D mode)
    {
        var viewMode3D = mode;

        // A null mode adds nothing, and each call passes the same cached viewer instances rather
        // than new ones.
        viewMode3D?.GeometryViewersBuffer.Add(viewMode3D.GetInsolationIntervalWireViewer());
        viewMode3D?.GeometryViewersBuffer.Add(viewMode3D.GetInsolationIntervalFillViewer());
    }
}
