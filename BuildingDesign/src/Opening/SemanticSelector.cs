/*
 * Watches the scene selection until exactly one node whose semantic is in the given list is
 * selected, then turns itself off. While it is enabled, HitTestPredicate narrows snapping and
 * picking to such nodes: it replaces the predicates of the host's Snapper and Selector, whose
 * previous predicates are pushed onto the ModellingHelper value stack and popped again on disable.
 * Meanwhile Message guides the user with the default, too-many or wrong-node prompt, each naming
 * the accepted semantics.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.Collections;
using BuildingDesign.Properties;
using Selector = LorsaRa.Modelling.Scene.D3.Selector;

namespace BuildingDesign.Opening
{
    public class SemanticSelector : ObserverBase<Vector3>
    {
        /// <summary>
        /// Semantic keys that make a node acceptable; repeated display names are merged in
        /// SemanticsToText.
        /// </summary>
        private string[] _semantics;
        private ProjectViewModel _projectViewModel;

        /// <summary>
        /// Called with no semantics, the list is empty and no node is ever accepted.
        /// </summary>
        public SemanticSelector(ProjectViewModel projectViewModel, params string[] semantics) : base()
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
            _projectViewModel = projectViewModel;
            _semantics = semantics;
        }

        public override string Name => nameof(SemanticSelector);

        /// <summary>
        /// Only changes of the selected-node collection are observed, and the handler ignores them
        /// while the selector is disabled.
        /// </summary>
        protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
        {
            observable.SceneManager.SelectedNodes.CollectionChanged += OnSceneManagerPropertyChanged;
        }

        protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
        {
            observable.SceneManager.SelectedNodes.CollectionChanged -= OnSceneManagerPropertyChanged;
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(IsEnabled))
            {
                if (IsEnabled)
                {
                    // The predicates are pushed first, also when the current selection already
                    // fits and the selector turns straight off, because turning off pops them.
                    // This keeps the push in SetPredicates and the pop in RestorePredicates paired.
                    if (Observable is SceneEditorHost host)
                    {
                        SetPredicates(host, HitTestPredicate);
                    }
                    // A selection that already fits when the selector is enabled ends it at once,
                    // without showing a prompt.
                    if (CheckSelectedNodes(Observable.SceneManager.SelectedNodes))
                    {
                        // Setting this re-enters the method, and its disable branch also clears
                        // Message.
                        IsEnabled = false;
                    }
                    else
                    {
                        Message = string.Format(Resources.SemanticSelectorDefaultMessage, SemanticsToText());
                    }
                }
                else
                {
                    Message = null;
                    if (Observable is SceneEditorHost host)
                    {
                        RestorePredicates(host);
                    }
                }
            }
        }

        /// <summary>
        /// Pops each saved predicate under the same key SetPredicates pushed it with, for the first
        /// Snapper and the first Selector among the observers. Each observer type is handled
        /// separately, so a missing Snapper or Selector skips its pop, just as SetPredicates
        /// skipped its push.
        /// </summary>
        public static void RestorePredicates(SceneEditorHost sceneEditor)
        {
            Snapper snapper = sceneEditor.Observers.OfType<Snapper>().FirstOrDefault();
            if (snapper != null)
            {
                snapper.Settings.HitTestPredicate = sceneEditor.ModellingHelper.PopValue<Predicate<ISceneNode<Vector3>>>("SemanticSelector.Snapper.HitTestPredicate");
            }
            Selector selector = sceneEditor.Observers.OfType<Selector>().FirstOrDefault();
            if (selector != null)
            {
                selector.SceneNodePredicate = sceneEditor.ModellingHelper.PopValue<Predicate<ISceneNode<Vector3>>>("SemanticSelector.Selector.SceneNodePredicate");
            }
        }

        /// <summary>
        /// Saves the current predicate of the first Snapper and the first Selector under separate
        /// keys before replacing it, so one predicate governs both what can be snapped to and what
        /// can be selected.
        /// </summary>
        public static void SetPredicates(SceneEditorHost sceneEditor, Predicate<ISceneNode<Vector3>> predicate)
        {
            Snapper snapper = sceneEditor.Observers.OfType<Snapper>().FirstOrDefault();
            if (snapper != null)
            {
                sceneEditor.ModellingHelper.PushValue("SemanticSelector.Snapper.HitTestPredicate", snapper.Settings.HitTestPredicate);
                snapper.Settings.HitTestPredicate = predicate;
            }
            Selector selector = sceneEditor.Observers.OfType<Selector>().FirstOrDefault();
            if (selector != null)
            {
                sceneEditor.ModellingHelper.PushValue("SemanticSelector.Selector.SceneNodePredicate", selector.SceneNodePredicate);
                selector.SceneNodePredicate = predicate;
            }
        }

        private void OnSceneManagerPropertyChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            // The sender is the selected-node collection itself.
            if (CheckSelectedNodes(sender as IList<ISceneNode<Vector3>>))
            {
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Only a single selected node can fit. For semantics Wall and Roof, one selected node with
        /// semantic Door sets the wrong-node message and returns false, while one Roof node returns
        /// true and leaves Message unchanged.
        /// </summary>
        private bool CheckSelectedNodes(IList<ISceneNode<Vector3>> selectedNodes)
        {
            if (selectedNodes.Count > 1)
            {
                Message = Resources.SemanticSelectorTooManyMessage;
                return false;
            }
            else if (selectedNodes.Count == 0)
            {
                Message = string.Format(Resources.SemanticSelectorDefaultMessage, SemanticsToText());
                return false;
            }
            else
            {
                if (_semantics.Contains(Project.Helper.Semantic(selectedNodes.First())))
                {
                    return true;
                }
                Message = string.Format(Resources.SemanticSelectorWrongNodeMessage, SemanticsToText());
                return false;
            }
        }

        /// <summary>
        /// Same membership test as CheckSelectedNodes, applied to each node the snapper or the
        /// selector tests.
        /// </summary>
        private bool HitTestPredicate(ISceneNode<Vector3> sceneNode)
        {
            return _semantics.Contains(Project.Helper.Semantic(sceneNode));
        }

        /// <summary>
        /// Maps each key to its display name in the current project and drops repeated names, then
        /// passes them to ToText with the SemanticSelectorOr resource text.
        /// </summary>
        private string SemanticsToText()
        {
            Project.Project project = _projectViewModel.Model;
            return _semantics.Select(s => project.GetSemanticName(s)).Distinct().ToText(null, Resources.SemanticSelectorOr);
        }
    }
}
