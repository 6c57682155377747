/*
 * Adds the illumination view items to the main list and registers one hidden item for WDLS
 * evaluated points. That item's callback puts the evaluation point normal viewer into a view
 * mode's scene node viewer buffer.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Viewers;
using BuildingDesign.Project.ViewMode;
using System.Linq;

namespace BuildingDesign.Daylight
{
    public static class DaylightViewMode3D
    {
        #region Fields
        public const string WdlsEvaluatedPointsViewersItemId = "WdlsEvaluatedPointsViewers";
        #endregion //Fields

        #region Methods
        public static bool AddViewModeItems(INotifyChangeList<ViewModeItem<Vector3>> viewModeItems, INotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems, INotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems)
        {
            bool result = ViewMode3D.AddIlluminationViewItems(viewModeItems);

            if (hiddenViewModeItems != null)
            {
                // The Id check keeps repeated calls from adding the item twice. The result turns
                // true when the item is added and otherwise keeps the value returned by
                // AddIlluminationViewItems.
                if (hiddenViewModeItems.Any(i => i.Id == WdlsEvaluatedPointsViewersItemId) == false)
                {
                    hiddenViewModeItems.Add(new ViewModeItem<Vector3>(WdlsEvaluatedPointsViewersItemId, true, WdlsEvaluatedPointsViewersItemId, AddWdlsEvaluatedPointsViewers));
                    result = true;
                }
            }

            return result;
        }

        static void AddWdlsEvaluatedPointsViewers(ViewMode3D mode)
        {
            var vm = mode;
            vm.SceneNodeViewersBuffer.Add(vm.EvaluationPointNormalViewer);
        }
        #endregion //Methods
    }
}
