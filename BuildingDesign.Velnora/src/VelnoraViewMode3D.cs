/*
 * Adds luminaire-specific display options to a 3D view mode. The static constructor registers one
 * default viewer per dynamic property against ViewMode3D. AddViewModeItems adds two view mode
 * items and hooks three more handlers onto an existing item with id "ViewEvaluationPoints". Each
 * handler, when its item is enabled, reads viewers back through the private Get extensions and
 * adds them to the mode's scene-node and geometry buffers. The characteristics handler also places
 * one scale slider in the current project editor's status bar, and the slider writes its value to
 * both characteristic viewers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Velnora.Viewers;
using System.Windows.Controls;
using LorsaRa.UI.WPF;
using LorsaRa.DesignCenter;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Velnora.Properties;
using System.Windows;

namespace BuildingDesign.Velnora
{
    public static class VelnoraViewMode3D
    {
        /// <summary>
        /// Keys for the viewers stored on each ViewMode3D; each is registered once in the static
        /// constructor with a default viewer and read only through the matching private Get
        /// extension below.
        /// </summary>
        private static readonly DynamicProperty CameraPositionNodeViewerProperty;
        private static readonly DynamicProperty CameraPositionGeometryViewerProperty;
        private static readonly DynamicProperty WireCharacteristicViewerProperty;
        private static readonly DynamicProperty FilledCharacteristicViewerProperty;
        private static readonly DynamicProperty AxisViewerProperty;
        private static readonly DynamicProperty LessUGRViewerProperty;
        private static readonly DynamicProperty GreaterUGRViewerProperty;
        private static readonly DynamicProperty EvaluationPointNormalViewerProperty;

        /// <summary>
        /// Red cross markers of size 14, handed to the default CameraPositionGeometryViewer
        /// registered below; static field initializers run before the static constructor body, so
        /// the material exists when that viewer is built.
        /// </summary>
        private static readonly PointMaterial<Vector3> _cameraPointMaterial =
            new PointMaterial<Vector3>()
            {
                Size = 14,
                Fill = new ColorBrush(Colors.Red),
                Shape = PointMaterial<Vector3>.Shapes.Cross
            };

        /// <summary>
        /// Runs before any member of this class is first used, so every property is registered
        /// before AddViewModeItems or a handler can read one.
        /// </summary>
        static VelnoraViewMode3D()
        {
            CameraPositionNodeViewerProperty =
                DynamicProperty.Register<CameraPositionNodeViewer>("CameraPositionNodeViewer", typeof(ViewMode3D),
                new CameraPositionNodeViewer());

            CameraPositionGeometryViewerProperty =
                DynamicProperty.Register<CameraPositionGeometryViewer>("CameraPositionGeometryViewer", typeof(ViewMode3D),
                new CameraPositionGeometryViewer(_cameraPointMaterial));

            // Both characteristic viewers start at scale 5e-07, inside the slider range of 2.5e-09
            // to 2e-06 set in AddViewCharacteristic, so the slider opens at a value it can show.
            WireCharacteristicViewerProperty =
                DynamicProperty.Register<WireCharacteristicViewer>("WireCharacteristicViewer", typeof(ViewMode3D),
                new WireCharacteristicViewer(Helper.DefaultCharacteristicMaterial, 5e-07));

            FilledCharacteristicViewerProperty =
                DynamicProperty.Register<FilledCharacteristicViewer>("FilledCharacteristicViewer", typeof(ViewMode3D),
                new FilledCharacteristicViewer(Helper.DefaultCharacteristicMaterial, 5e-07));

            AxisViewerProperty =
                DynamicProperty.Register<AxisViewer>("AxisViewer", typeof(ViewMode3D), new AxisViewer(Project.Helper.DefaultRedWireMaterial));

            // The two UGR viewers differ only in DisplayedValues, Less or Greater;
            // AddViewUGRArrows adds both so both sets of values are drawn.
            LessUGRViewerProperty =
                DynamicProperty.Register<UGRViewer>("LessUGRViewer", typeof(ViewMode3D), new UGRViewer(UGRViewer.DisplayedValues.Less));

            GreaterUGRViewerProperty =
                DynamicProperty.Register<UGRViewer>("GreaterUGRViewer", typeof(ViewMode3D), new UGRViewer(UGRViewer.DisplayedValues.Greater));

            EvaluationPointNormalViewerProperty =
                DynamicProperty.Register<EvaluationPointNormalViewer>("EvaluationPointNormalViewer", typeof(ViewMode3D),
                new EvaluationPointNormalViewer());
        }

        /// <summary>
        /// Looks up the value stored under the property on this mode; the as-cast yields null if
        /// that value is not a CameraPositionNodeViewer, and the other Get extensions below work
        /// the same way.
        /// </summary>
        private static CameraPositionNodeViewer GetCameraPositionNodeViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[CameraPositionNodeViewerProperty] as CameraPositionNodeViewer;
        }

        private static CameraPositionGeometryViewer GetCameraPositionGeometryViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[CameraPositionGeometryViewerProperty] as CameraPositionGeometryViewer;
        }

        private static WireCharacteristicViewer GetWireCharacteristicViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[WireCharacteristicViewerProperty] as WireCharacteristicViewer;
        }

        private static FilledCharacteristicViewer GetFilledCharacteristicViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[FilledCharacteristicViewerProperty] as FilledCharacteristicViewer;
        }

        private static AxisViewer GetAxisViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[AxisViewerProperty] as AxisViewer;
        }

        private static UGRViewer GetLessUGRViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[LessUGRViewerProperty] as UGRViewer;
        }

        private static UGRViewer GetGreaterUGRViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[GreaterUGRViewerProperty] as UGRViewer;
        }

        private static EvaluationPointNormalViewer GetEvaluationPointNormalViewer(this ViewMode3D viewMode)
        {
            return viewMode.DP[EvaluationPointNormalViewerProperty] as EvaluationPointNormalViewer;
        }

        /// <summary>
        /// Notifications are held back while items are added, and OnItemsReset is called only after
        /// the suppression block has ended, so listeners see the finished list.
        /// </summary>
        public static void AddViewModeItems(INotifyChangeList<ViewModeItem<Vector3>> viewModeItems)
        {
            using (viewModeItems.SuppressChangeNotifications())
            {
                viewModeItems.Add(new ViewModeItem<Vector3>("LuminaireCharacteristics", Resources.DisplayCharacteristics, AddViewCharacteristic));
                viewModeItems.Add(new ViewModeItem<Vector3>("LuminaireAxis", Resources.DisplayLuminaireAxis, AddViewLuminaireAxis));

                // The evaluation-points item must already be in the list; if it is missing, the
                // camera, UGR and normal handlers are never attached and no error is raised.
                var evaluationPointsViewModeItem = viewModeItems.FirstOrDefault(i => i.Id == "ViewEvaluationPoints");

                if (evaluationPointsViewModeItem != null)
                {
                    // Added in this order, so these handlers follow any handlers the item already
                    // held.
                    evaluationPointsViewModeItem.OnEnabled.Add(AddViewCameraPosition);
                    evaluationPointsViewModeItem.OnEnabled.Add(AddViewUGRArrows);
                    evaluationPointsViewModeItem.OnEnabled.Add(AddViewEvaluationPointNormal);
                }
            }

            viewModeItems.OnItemsReset();
        }

        /// <summary>
        /// Removes items by matching their Id with a predicate rather than by reference.
        /// </summary>
        public static void RemoveViewModeItems(IList<ViewModeItem<Vector3>> viewModeItems)
        {
            viewModeItems.Remove(i => i.Id == "LuminaireCharacteristics");
            viewModeItems.Remove(i => i.Id == "LuminaireAxis");
            viewModeItems.Remove(i => i.Id == "CameraPosition");
        }

        private static void AddViewCharacteristic(ViewMode3D mode)
        {
            // The cast and null check turn the handler into a no-op when it is called with a null
            // mode; the other handlers start the same way.
            var viewMode3D = mode as ViewMode3D;
            if (viewMode3D == null)
                return;

            var wireLuminaireCharactaristicViewer = viewMode3D.GetWireCharacteristicViewer();
            var filledCharactaristicViewer = viewMode3D.GetFilledCharacteristicViewer();

            // If the current editor is not a ProjectEditor or has no status bar, the slider step
            // is skipped, but the viewers below are still added.
            var projectEditor = AppInitialization<MainPage, BuildingDesignInitialization>.Instance.Page.ProjectsEditor.GetCurrentProjectEditor() as ProjectEditor;

            if (projectEditor != null && projectEditor.StatusBar != null)
            {
                // The status bar is searched for the item tagged
                // "LuminaireCharacteristicsScaleEditor", so enabling the mode again does not add a
                // second slider; the slider that exists keeps the viewers it was built with.
                bool found = false;
                foreach (var item in projectEditor.StatusBar.Items)
                {
                    if (item is System.Windows.Controls.Primitives.StatusBarItem && 
                        "LuminaireCharacteristicsScaleEditor".Equals((item as System.Windows.Controls.Primitives.StatusBarItem).Tag))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    var panel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    panel.Children.Add(new LorsaRa.UI.WPF.IconProviderImage()
                    {
                        IconName = "LuminaireCharacteristics",
                        Margin = new System.Windows.Thickness(5, 0, 5, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                    // The Tag carries both viewers so the static handler can reach them from the
                    // sender; Value starts at the wire viewer's scale, 5e-07 by default.
                    var slider = new Slider()
                    {
                        Tag = Tuple.Create(wireLuminaireCharactaristicViewer, filledCharactaristicViewer),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Minimum = 2.5e-09,
                        Maximum = 2e-06,
                        Width = 300,
                        Value = wireLuminaireCharactaristicViewer.Scale
                    };
                    // Subscribed after the initializer has set Value, so setting the starting
                    // value does not fire the handler.
                    slider.ValueChanged += OnSliderValueChanged;
                    slider.Background = System.Windows.Media.Brushes.Gray;
                    panel.Children.Add(slider);
                    var item = new System.Windows.Controls.Primitives.StatusBarItem()
                    {
                        Tag = "LuminaireCharacteristicsScaleEditor",
                        Content = panel,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                    };
                    // The item is aligned right and holds the icon and slider panel.
                    projectEditor.StatusBar.Items.Add(item);
                }
            }

            // geometry
            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GeometryNodeViewer);

            // wire / filled geometry viewers
            {
                // The buffers are sets, so repeated enabling never adds a viewer twice. The same
                // holds for every buffer in this class.
                viewMode3D.GeometryViewersBuffer.Add(wireLuminaireCharactaristicViewer);
                viewMode3D.GeometryViewersBuffer.Add(filledCharactaristicViewer);
            }
        }

        /// <summary>
        /// Copies the new value to both viewers so wire and filled characteristics always share one
        /// scale; the casts rely on Tag being the tuple set when the slider was built.
        /// </summary>
        private static void OnSliderValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            var tup = (sender as Slider).Tag as Tuple<WireCharacteristicViewer, FilledCharacteristicViewer>;
            tup.Item1.Scale = e.NewValue;
            tup.Item2.Scale = e.NewValue;
        }

        /// <summary>
        /// Adds the camera position node viewer and its geometry viewer, which draws positions with
        /// the red cross material.
        /// </summary>
        private static void AddViewCameraPosition(ViewMode3D mode)
        {
            var viewMode3D = mode as ViewMode3D;
            if (viewMode3D == null)
                return;

            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GetCameraPositionNodeViewer());

            // geometry
            viewMode3D.GeometryViewersBuffer.Add(viewMode3D.GetCameraPositionGeometryViewer());
        }

        /// <summary>
        /// Adds the Less and Greater UGR viewers as scene-node viewers and reuses the mode's own
        /// wire geometry viewer to draw their geometry.
        /// </summary>
        private static void AddViewUGRArrows(ViewMode3D mode)
        {
            var viewMode3D = mode as ViewMode3D;
            if (viewMode3D == null)
                return;

            // node
            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GetLessUGRViewer());

            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GetGreaterUGRViewer());

            // geometry
            viewMode3D.GeometryViewersBuffer.Add(viewMode3D.WireGeometryViewer);
        }

        /// <summary>
        /// Uses the same GeometryNodeViewer as the characteristics view, so either item enabled
        /// brings in the scene geometry.
        /// </summary>
        private static void AddViewLuminaireAxis(ViewMode3D mode)
        {
            var viewMode3D = mode as ViewMode3D;
            if (viewMode3D == null)
                return;

            // geometry
            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GeometryNodeViewer);

            // geometry axis
            {
                // The axis viewer was registered with the project's red wire material.
                viewMode3D.GeometryViewersBuffer.Add(viewMode3D.GetAxisViewer());
            }
        }

        /// <summary>
        /// Adds the evaluation point normal viewer and, like the UGR handler, the mode's wire
        /// geometry viewer, so both handlers draw through one shared geometry viewer.
        /// </summary>
        private static void AddViewEvaluationPointNormal(ViewMode3D mode)
        {
            var viewMode3D = mode as ViewMode3D;
            if (viewMode3D == null)
                return;

            // node
            viewMode3D.SceneNodeViewersBuffer.Add(viewMode3D.GetEvaluationPointNormalViewer());

            // geometry
            viewMode3D.GeometryViewersBuffer.Add(viewMode3D.WireGeometryViewer);
        }
    }
}
