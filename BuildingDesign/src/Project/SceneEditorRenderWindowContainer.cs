/*
 * Hosts the scene editor's render window and manages the ruler adorner on top of it. Any
 * application-settings change rebuilds the adorner through EnsureAdorder. It drops the old adorner
 * and, when ShowRulerProperty is on, finds the factory editor and message border under the
 * enclosing ViewHost and adds a new RullerAddorner. Changes to the viewer's View, the active
 * factory, the manipulator message or the factory editor's size only redraw the existing adorner.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.WorkingPlane;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static LorsaRa.Common.ApplicationSettings;

namespace BuildingDesign.Project
{
    public class SceneEditorRenderWindowContainer : SingleRenderWindowContainer3D
    {
        private AdornerLayer? _adornerLayer;
        private RullerAddorner? _adorner;

        public SceneEditorRenderWindowContainer() : base()
        {
            // An empty property name subscribes to every property change of the settings instance.
            PropertyChangedEventManager.AddListener(Instance, this, string.Empty);
        }

        public void EnsureAdorder()
        {
            RemoveAdorner();

            if (SceneViewerHost == null)
                return;

            ProjectViewModel.ProjectSceneEditor? editor;
            editor = SceneViewerHost as ProjectViewModel.ProjectSceneEditor;

            // Nothing is built before a render window exists; AddRenderWindowHostToUI calls this
            // again once one is added.
            if (editor.CurrentRenderWindow is null)
                return;

            // The layer is looked up once and cached; RemoveAdorner depends on it, so it is kept
            // after the adorner is dropped.
            if (_adornerLayer is null)
                _adornerLayer = AdornerLayer.GetAdornerLayer(this);

            if (_adornerLayer is null)
                return;

            if (Instance.GetValue<bool>(BuildingDesign.Helper.ShowRulerProperty))
            {
                ViewHost? vh = LorsaRa.UI.WPF.Helper.FindParent<ViewHost>(this);
                SceneNodeFactoryEditor snfe = LorsaRa.UI.WPF.Helper.FindChild<SceneNodeFactoryEditor>(vh);
                snfe.SizeChanged += OnSceneNodeFactoryEditorSizeChanged;
                Border? manipulatorMessageBorder = LorsaRa.UI.WPF.Helper.FindChild(vh, (d) => (d as Border)?.Name == "_manipulatorMessageBorder") as Border;
                _adorner = new RullerAddorner(this, snfe, manipulatorMessageBorder, SceneViewerHost.CurrentRenderWindow.SceneViewer, editor.ProjectViewModel);
                _adornerLayer.Add(_adorner!);

                PropertyChangedEventManager.AddListener(SceneViewerHost.CurrentRenderWindow.SceneViewer, this, "View");
                PropertyChangedEventManager.AddListener(editor.ProjectViewModel, this, "ActiveFactory");
                PropertyChangedEventManager.AddListener(editor.ProjectViewModel, this, "ManipulatorMessage");
            }
        }

        public void UpdateAdorner()
        {
            _adornerLayer?.Update();
        }

        protected override void AddRenderWindowHostToUI(RenderWindow<Vector3> renderWindow)
        {
            base.AddRenderWindowHostToUI(renderWindow);
            EnsureAdorder();
        }

        protected override void DoReceiveWeakEvent(object? sender, EventArgs e)
        {
            base.DoReceiveWeakEvent(sender, e);

            // A settings change may toggle the ruler, so it triggers a rebuild; every other
            // subscribed source only needs a redraw.
            if (sender == Instance)
            {
                EnsureAdorder();
            }
            else
            {
                _adornerLayer?.Update();
            }
        }

        private void RemoveAdorner()
        {
            if (_adornerLayer != null && _adorner != null)
            {
                _adornerLayer.Remove(_adorner);
                _adorner = null;
            }
        }

        private void OnSceneNodeFactoryEditorSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAdorner();
        }
    }
}
