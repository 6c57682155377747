/*
 * View-mode item that shows the coordinate-origin markers when enabled and hides them when
 * disabled. It finds those markers among the scene root's direct children by comparing each node's
 * semantic tag with DefaultId, the same string used as the item's id.
 */
using System.Linq;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;

namespace BuildingDesign
{
    public class CoordinatesOriginViewModeItem : ViewModeItem<Vector3>
    {
        public CoordinatesOriginViewModeItem(string name)
            : base(DefaultId, name)
        {
            OnEnabled.Add(i => SetCoordinatesOriginNodesVisibility(i, true));
            OnDisabled.Add(i => SetCoordinatesOriginNodesVisibility(i, false));
        }

        private static void SetCoordinatesOriginNodesVisibility(ViewMode3D viewMode, bool isVisible)
        {
            // Yields null when there is no view mode or no scene host, which skips the update;
            // deeper descendants of the root are not searched.
            var originNodes = viewMode?.SceneViewerHost?.SceneManager.Root.Children.Where(n => Project.Helper.Semantic(n) == DefaultId);
            if (originNodes != null && originNodes.Any())
            {
                foreach (var originNode in originNodes)
                {
                    originNode.IsVisible = isVisible;
                }
            }
        }

        public class Activator : ViewModeItem<Vector3>.Activator
        {
        }

        public const string DefaultId = "CoordinatesOrigin";
    }
}
