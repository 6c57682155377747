/*
 * Adds insolation display to a 3D view mode. The static constructor registers four dynamic
 * properties. Each ViewMode3D uses them to hold one wire viewer and one fill viewer for insolation
 * areas, and the same pair for insolation intervals. The Get extension methods create a viewer on
 * first request and store it in that property, so later calls on the same view mode return the
 * same instance. AddViewModeItems adds up to three items to the additional list, and two of them
 * carry callbacks that push the matching wire and fill viewers into the view mode's
 * GeometryViewersBuffer.
 */
namespace BuildingDesign.Mimetra
{
	using LorsaRa.Common.Collections;
	using LorsaRa.Math.LinearAlgebra;
	using System.Linq;
	using LorsaRa.Modelling.Scene.Viewers;
	using BuildingDesign.Project.ViewMode;
	using BuildingDesign.Mimetra.Viewers.D3D9;

	public static class MimetraViewMode3D
	{
		/// <summary>
		/// Keys into each view mode's DP store; they are assigned in the static constructor, which
		/// runs before any extension method can read them.
		/// </summary>
		private static readonly DynamicProperty InsolationAreaWireViewerProperty;
		private static readonly DynamicProperty InsolationAreaFillViewerProperty;
		private static readonly DynamicProperty InsolationIntervalWireViewerProperty;
		private static readonly DynamicProperty InsolationIntervalFillViewerProperty;

		public const string InsolationAreasItemId = "InsolationAreas";

		public const string InsolationIntervalsItemId = "InsolationIntervals";

		static MimetraViewMode3D()
		{
			// All four properties get the same settings: CloneBehaviorModes.CreateNew and
			// SerializeValue set to false.
			InsolationAreaFillViewerProperty = DynamicProperty.Register<InsolationAreaFillViewer>("InsolationAreaFillViewer", null, true, null, true);
			InsolationAreaFillViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CreateNew;
			InsolationAreaFillViewerProperty.SerializeValue = false;
			InsolationAreaWireViewerProperty = DynamicProperty.Register<InsolationAreaWireViewer>("InsolationAreaWireViewer", null, true, null, true);
			InsolationAreaWireViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CreateNew;
			InsolationAreaWireViewerProperty.SerializeValue = false;
			InsolationIntervalWireViewerProperty = DynamicProperty.Register<InsolationIntervalWireViewer>("InsolationIntervalWireViewer", null, true, null, true);
			InsolationIntervalWireViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CreateNew;
			InsolationIntervalWireViewerProperty.SerializeValue = false;
			InsolationIntervalFillViewerProperty = DynamicProperty.Register<InsolationIntervalFillViewer>("InsolationIntervalFillViewer", null, true, null, true);
			InsolationIntervalFillViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CreateNew;
			InsolationIntervalFillViewerProperty.SerializeValue = false;
		}

		public static InsolationAreaWireViewer GetInsolationAreaWireViewer(this ViewMode3D viewMode)
		{
			// The as cast turns a missing value, or one of another type, into null, and null leads
			// to creation below.
			InsolationAreaWireViewer insolationAreaWireViewer = viewMode.DP[InsolationAreaWireViewerProperty] as InsolationAreaWireViewer;
			
			if (insolationAreaWireViewer == null)
			{
				insolationAreaWireViewer = new InsolationAreaWireViewer(ViewMode3D.ThinLineShader, 10);
				// Storing the new viewer on this view mode makes the next call return this same
				// instance instead of building another.
				viewMode.DP.SetValueFast(InsolationAreaWireViewerProperty, insolationAreaWireViewer);
			}
			return insolationAreaWireViewer;
		}

		public static InsolationAreaFillViewer GetInsolationAreaFillViewer(this ViewMode3D viewMode)
		{
			InsolationAreaFillViewer insolationAreaFillViewer = viewMode.DP[InsolationAreaFillViewerProperty] as InsolationAreaFillViewer;
			
			if (insolationAreaFillViewer == null)
			{
				// Area viewers differ only in shader: thin lines for the wire viewer, unlit filled
				// colour for the fill viewer.
				insolationAreaFillViewer = new InsolationAreaFillViewer(ViewMode3D.FilledColorWithoutLightingShader, 10);
				viewMode.DP.SetValueFast(InsolationAreaFillViewerProperty, insolationAreaFillViewer);
			}
			return insolationAreaFillViewer;
		}

		public static InsolationIntervalWireViewer GetInsolationIntervalWireViewer(this ViewMode3D viewMode)
		{
			InsolationIntervalWireViewer insolationIntervalWireViewer = viewMode.DP[InsolationIntervalWireViewerProperty] as InsolationIntervalWireViewer;
			
			if (insolationIntervalWireViewer == null)
			{
				// Same lazy pattern as the area viewers, with its own shader and constructor
				// argument (55 here, 50 for the fill viewer below).
				insolationIntervalWireViewer = new InsolationIntervalWireViewer(ViewMode3D.ThinLineShader, 55);
				viewMode.DP.SetValueFast(InsolationIntervalWireViewerProperty, insolationIntervalWireViewer);
			}
			return insolationIntervalWireViewer;
		}

		public static InsolationIntervalFillViewer GetInsolationIntervalFillViewer(this ViewMode3D viewMode)
		{
			InsolationIntervalFillViewer insolationIntervalFillViewer = viewMode.DP[InsolationIntervalFillViewerProperty] as InsolationIntervalFillViewer;
			
			if (insolationIntervalFillViewer == null)
			{
				// The interval fill viewer uses the per-vertex-colour mesh shader rather than the
				// plain filled-colour shader used for areas.
				insolationIntervalFillViewer = new InsolationIntervalFillViewer(ViewMode3D.FilledVertexColorMeshShader, 50);
				viewMode.DP.SetValueFast(InsolationIntervalFillViewerProperty, insolationIntervalFillViewer);
			}
			return insolationIntervalFillViewer;
		}

		/// <summary>
		/// Only additionalViewModeItems is read or changed, and a null list means nothing happens.
		/// Each item is added only when none with the same Id is present, so repeated calls add no
		/// duplicates.
		/// </summary>
		public static void AddViewModeItems(INotifyChangeList<ViewModeItem<Vector3>> viewModeItems, INotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems, INotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems)
		{
			if (additionalViewModeItems != null)
			{
				if (!additionalViewModeItems.Any(i => i.Id == InsolationAreasItemId))
				{
					additionalViewModeItems.Add(new ViewModeItem<Vector3>(InsolationAreasItemId, Properties.Resources.ShowUsedFloorAreas, AddViewInsolationAreas));
				}
				if (!additionalViewModeItems.Any(i => i.Id == InsolationIntervalsItemId))
				{
					string text = Insolation.Properties.Resources.ShowInsolationIntervals;
					// If an item with Id InsolationIntervals_EN17037 is already listed, the
					// product name is appended after a space. For example, caption X becomes X
					// followed by a space and MimetraName.
					if (additionalViewModeItems.Any(i => i.Id == "InsolationIntervals_EN17037"))
					{
						text = text + " " + Properties.Resources.MimetraName;
					}
					additionalViewModeItems.Add(new ViewModeItem<Vector3>(InsolationIntervalsItemId, text, AddViewInsolationInterval));
				}
				// This check tests the item's type, not an Id, so any existing
				// SunPositionViewModeItem stops a second one from being added.
				if (!additionalViewModeItems.Any(i => i is SunPositionViewModeItem))
				{
					string text2 = Insolation.Properties.Resources.ShowSunPosition;
					if (additionalViewModeItems.Any(i => i.Id == "SunPosition_EN17037"))
					{
						text2 = text2 + " " + Properties.Resources.MimetraName;
					}
					additionalViewModeItems.Add(new SunPositionViewModeItem(text2));
				}
			}
		}

		/// <summary>
		/// Callback handed to the areas ViewModeItem; a null mode is ignored. The wire viewer is
		/// added before the fill viewer, and because the getters cache, the same two instances are
		/// added each time for a given mode.
		/// </summary>
		private static void AddViewInsolationAreas(ViewMode3D mode)
		{
			ViewMode3D viewMode3D = mode;
			if (viewMode3D != null)
			{
				viewMode3D.GeometryViewersBuffer.Add(GetInsolationAreaWireViewer(mode));
				viewMode3D.GeometryViewersBuffer.Add(GetInsolationAreaFillViewer(mode));
			}
		}

		/// <summary>
		/// Interval counterpart of AddViewInsolationAreas, with the same null check and the same
		/// wire-then-fill order.
		/// </summary>
		private static void AddViewInsolationInterval(ViewMode3D mode)
		{
			ViewMode3D viewMode3D = mode;
			if (viewMode3D != null)
			{
				viewMode3D.GeometryViewersBuffer.Add(GetInsolationIntervalWireViewer(viewMode3D));
				viewMode3D.GeometryViewersBuffer.Add(GetInsolationIntervalFillViewer(viewMode3D));
			}
		}
	}
}
