using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.ModelFactories;
using System;
using System.Linq;

namespace BuildingDesign
{
    /// <summary>
    /// Waits for a left click in the scene viewer and records the staircase whose child was
    /// clicked, then disables itself.
    /// </summary>
    public class StairsSelector:ObserverBase<Vector3>
    {

        #region Fields
        #endregion

        #region Methods

        /// <summary>
        /// Gets the name.
        /// </summary>
        public override string Name => nameof(StairsSelector);

        public ISceneNode<Vector3> StairsNode { get; set; }

        /// <summary>
        /// Checks whether the given node is a stairs node.
        /// </summary>
        /// <param name="node">Node which gets checked</param>
        /// <returns></returns>
        public static bool IsStairsNode(ISceneNode<Vector3> node)
        {
            // A node counts as stairs when its dynamic properties contain the stairs type property
            // from StairsFactory.
            return (node.DP.Contains(StairsFactory.StairsTypeProperty));
        }

        /// <summary>
        /// Gets whether subscription is available.
        /// </summary>
        protected override bool SubscribeOnEnabled => true;

        /// <summary>
        /// Does the subscription.
        /// </summary>
        /// <param name="observable"></param>
        protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
        {
            observable.SceneViewerMouseLeftButtonUp += OnSceneEditorMouseLeftButtonUp;
        }

        /// <summary>
        /// Does the unsubscription.
        /// </summary>
        /// <param name="observable"></param>
        protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
        {
            observable.SceneViewerMouseLeftButtonUp -= OnSceneEditorMouseLeftButtonUp;
        }

        /// <summary>
        /// Called from DoOnPropertyChanged.
        /// </summary>
        /// <param name="propertyName"></param>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(IsEnabled))
            {
                if (IsEnabled)
                {
                    // The prompt is shown only while the selector is active and cleared when it is
                    // turned off.
                    Message = Properties.Resources.SelectStairs;
                }
                else
                {
                    Message = null;
                }
            }
        }

        /// <summary>
        /// Called on a earlier defined event handling.
        /// </summary>
        private void OnSceneEditorMouseLeftButtonUp(object sender, EventArgs e)
        {
            ISceneNode<Vector3> node = Observable.SceneManager.HighlightedNodes.FirstOrDefault();
            // The clicked node is the first highlighted one; the staircase is expected to be its
            // parent.
            if (node == null || node.Parent == null)
                return;
            if (!IsStairsNode(node.Parent))
                return;

            StairsNode = node.Parent;
            // Disabling ends the pick after one staircase; a listener can then read StairsNode.
            IsEnabled = false;
        }
        #endregion

    }
}
