/*
 * Shows temporary manipulation nodes and snap lines for a single selected scene node, and applies
 * the edits made through them. UpdateManipulationNodes first clears the previous state through
 * RemoveManipulationNodes, builds snap lines that depend on the node's semantic, works out which
 * geometry to manipulate, and asks the registered factories in turn to add nodes. Grid-on-surface
 * factories touched this way go into a shared list. While the translator is enabled their
 * regeneration is skipped, and when it is disabled they are recomputed inside the transaction at
 * the front of the undo stack. A separate handler finishes placing an opening by turning a
 * temporary line node into a window on a wall.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.WorkingPlane;
using BuildingDesign.Opening;
using BuildingDesign.Room;
using LorsaRa.Products.Electrical;
using Helper = BuildingDesign.Helper;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BuildingDesign.CAD;
using static LorsaRa.Common.Helper;
using static BuildingDesign.Helper;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        /// <summary>
        /// Rebuilds everything on each call, so stale nodes, ignored snap nodes and snap lines from
        /// an earlier selection never carry over. Snap types are refreshed at the end even when
        /// nothing is added.
        /// </summary>
        private void UpdateManipulationNodes()
        {
            RemoveManipulationNodes();
            Snapper.Settings.IgnoredNodes.Clear();
            _sceneEditor.SceneManager.RemoveAllSnapLines();
            // Both an empty selection and a multiple selection leave no manipulation nodes, and in
            // those cases the translator handler is not subscribed.
            if (_sceneEditor.SceneManager.SelectedNodes.Count == 1)
            {
                foreach (var n in _sceneEditor.SceneManager.SelectedNodes)
                {
                    var selectedNode = n;

                    // Snap lines are built before the eligibility checks, so a disabled, hidden or
                    // generated node still gets snap lines but no manipulation nodes.
                    GenerateLineSnapNodes(selectedNode);

                    if (!selectedNode.IsEnabledInStructure ||
                        !selectedNode.IsVisibleInStructure() ||
                        selectedNode.IsGenerated() ||
                        !_semanticsAllowedToAddManipulationPoints.Contains(Helper.Semantic(selectedNode)))
                    {
                        continue;
                    }

                    // The checks run in order and the first matching type decides the geometry. A
                    // node that matches none of them keeps a null geometry and is passed to the
                    // factories that do not take geometry.
                    IGeometry<Vector3> geometry = null;
                    if (selectedNode is IGeometryNode<Vector3> geometryNode)
                    {
                        geometry = geometryNode.Geometry;
                    }
                    else if (selectedNode is Room.Room room)
                    {
                        geometry = room.Geometry;
                    }
                    else if (selectedNode is PolylineNodeFactory polylineNodeFactory)
                    {
                        geometry = polylineNodeFactory.Polyline;
                    }
                    else if (selectedNode is GridNodeOnSurfaceFactory gridNodeOnSurfaceFactory)
                    {
                        // For a grid factory, manipulation moves to its surface node, and only a
                        // surface node with no parent is used. The node's property changes are
                        // recorded for undo, and the factory is tracked so that translation end
                        // and removal can handle it.
                        selectedNode = gridNodeOnSurfaceFactory.SurfaceNode;
                        if (selectedNode is not null && selectedNode.Parent.IsNull())
                        {
                            SetTmpTransformation(selectedNode, gridNodeOnSurfaceFactory);
                            geometry = gridNodeOnSurfaceFactory.SurfaceNode?.Geometry;
                            if (geometry is not null)
                            {
                                selectedNode.PropertyChanged += OnGridNodeOnSurfacePropertyChanged;
                                _manipulatedGridNodeOnSurfaceFactories.Add(gridNodeOnSurfaceFactory);
                            }
                        }
                    }

                    var supportedFactories = _observers.OfType<LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>>();

                    if (selectedNode is not null)
                    {
                        // With geometry, only geometry-node factories are asked; without it, only
                        // the other factories are asked. The first factory that returns true stops
                        // the search, so the order of _observers decides which one handles the
                        // node.
                        if (geometry is not null)
                        {
                            foreach (var factory in supportedFactories.OfType<IGeometryNodeFactory<Vector3>>())
                            {
                                if (factory.AddManipulationNodes(selectedNode, geometry)) break;
                            }
                        }
                        else
                        {
                            foreach (var factory in supportedFactories.Where(n => n is not IGeometryNodeFactory<Vector3>))
                            {
                                if (factory.AddManipulationNodes(selectedNode)) break;
                            }
                        }
                    }
                }

                // Subscribed once for each update. RemoveManipulationNodes unsubscribes it at the
                // start of the next update, so the handler is never attached twice.
                _translator.PropertyChanged += OnTranslatorPropertyChanged;
            }
            
            UpdateEnabledSnapTypes();
        }

        /// <summary>
        /// Passes the surface node's property changes to the action stack, so that moving it
        /// through manipulation nodes can be undone.
        /// </summary>
        private void OnGridNodeOnSurfacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Model.ActionStack.AddActionFromEvent(sender, e);
        }
        
        /// <summary>
        /// Each semantic gets a different set of nodes to snap against. The base predicate leaves
        /// out disabled and hidden nodes and the selected node itself.
        /// </summary>
        private void GenerateLineSnapNodes(ISceneNode<Vector3> selectedNode)
        {
            if (selectedNode is null) return;
            var material = Helper.CreateSnapLineMaterial();
            
            var selectedNodeSemantic = Helper.Semantic(selectedNode);

                Predicate<ISceneNode<Vector3>> predicateBase = n => n.IsEnabledInStructure
                                                                    && n.IsVisibleInStructure()
                                                                    && n != selectedNode;
                                                                        
                // An opening snaps only to other openings, in the plane of its parent wall. If
                // that plane data is null, no snap lines are made.
                if (selectedNodeSemantic == "Opening")
                {
                    var pd = Helper.FindSemanticParent(selectedNode, "Wall").WorldSpacePlaneData();
                    if (pd != null)
                        SceneManager.As<SceneManager>().GenerateSnapLines(material, 
                            n => predicateBase(n) && Helper.Semantic(n) == "Opening", 
                            pd.Item1, pd.Item2);
                }
                else if (selectedNodeSemantic == "Object")
                {
                    // An object snaps to objects, building geometry and floors that share its
                    // nearest Room or Area parent. Snap lines are made only when the working plane
                    // is a Plane.
                    var room = Helper.FindSemanticParent(selectedNode, "Room", "Area");
                    Predicate<ISceneNode<Vector3>> overlappingNodesPredicate = n => 
                        predicateBase(n)
                        && new[] {"Object", "BuildingGeometry", "Floor"}.Contains(Helper.Semantic(n))
                        && room == Helper.FindSemanticParent(n, "Room", "Area");
                    
                    if (SceneEditor.WorkingPlane.Geometry is Plane p)
                        SceneManager.As<SceneManager>().GenerateSnapLines(material, 
                            overlappingNodesPredicate, p.Normal, p.D);
                }
                else if (selectedNodeSemantic == "Room")
                {
                    GenerateRoomLineSnapNodes();
                }
                else if (selectedNodeSemantic == "BuildingGeometry")
                {
                    GenerateBuildingLineSnapNodes();
                }
        }
        
        /// <summary>
        /// For a room, the snap candidates are the enabled, visible floors on the current level,
        /// projected onto the working plane.
        /// </summary>
        private void GenerateRoomLineSnapNodes()
        {
            var material = Helper.CreateSnapLineMaterial();
            var level = CurrentLevel;
            Predicate<ISceneNode<Vector3>> overlappingNodesPredicate = n => 
                n.IsEnabledInStructure
                && n.IsVisibleInStructure()
                && Helper.Semantic(n) == "Floor"
                && Helper.FindSemanticParent(n, "Level") == level;
                                                                                
            if (SceneEditor.WorkingPlane.Geometry is Plane p)
                SceneManager.As<SceneManager>().GenerateSnapLines(material, 
                    overlappingNodesPredicate, p.Normal, p.D);
        }

        /// <summary>
        /// For building geometry, the candidates are other building geometry in the current area
        /// and objects in that area that have no Room parent.
        /// </summary>
        private void GenerateBuildingLineSnapNodes()
        {
            var material = Helper.CreateSnapLineMaterial();

            var area = CurrentArea;
            Predicate<ISceneNode<Vector3>> overlappingNodesPredicate = n =>
            {
                if (!n.IsEnabledInStructure || !n.IsVisibleInStructure())
                    return false;
                
                var semantic = Helper.Semantic(n);
                if (semantic == "BuildingGeometry")
                    return area == Helper.FindSemanticParent(n, "Area");
                
                return semantic == "Object"
                       && area == Helper.FindSemanticParent(n, "Area")
                       && Helper.FindSemanticParent(n, "Room") == null;
            };
                                                                                
            if (SceneEditor.WorkingPlane.Geometry is Plane p)
                SceneManager.As<SceneManager>().GenerateSnapLines(material, 
                    overlappingNodesPredicate, p.Normal, p.D);
        }

        /// <summary>
        /// Acts only on IsEnabled changes. While translation is active, regeneration is suppressed
        /// so that dragging does not rebuild grids on every step.
        /// </summary>
        private void OnTranslatorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.SinglePropertyName() != nameof(_translator.IsEnabled))
                return;

            if (_translator.IsEnabled)
            {
                foreach (var n in _manipulatedGridNodeOnSurfaceFactories)
                {
                    n.SkipRegeneration = true;
                }
            }
            else
            {
                // translation done by user
                foreach (var n in _manipulatedGridNodeOnSurfaceFactories)
                {
                    n.SkipRegeneration = false;
                }
                // The snapshot keeps the factories reachable from the undo and redo delegates
                // after the shared list is cleared.
                var groups = _manipulatedGridNodeOnSurfaceFactories.ToArray();
                if (Model.ActionStack.UndoActions.FirstOrDefault() is Transaction transaction)
                {
                    // As manipulation node transformation change factory parameters, we need to update them after translation has been done
                    using (Model.ActionStack.ResumeTransaction(transaction))
                    {
                        // Comparing the action counts shows whether the recomputation recorded
                        // anything. The regeneration actions are added only in that case, so a
                        // translation that changed nothing gains no extra entries.
                        var oldCount = transaction.ActionsCount;
                        UpdateManipulatedGridNodeOnSurfaceFactories();
                        if (oldCount != transaction.ActionsCount)
                        {
                            Func<bool> redo = () =>
                            {
                                foreach (var f in groups)
                                {
                                    f.SkipRegeneration = false;
                                    f.Regenerate();
                                }

                                return true;
                            };
                            Func<bool> undo = () =>
                            {
                                foreach (var f in groups)
                                {
                                    f.SkipRegeneration = true;
                                }

                                return true;
                            };
                            // The recorded parameter changes are bracketed by two actions with
                            // swapped delegates. The first regenerates on redo and sets skip on
                            // undo; the last does the opposite.
                            transaction.Insert(0, new DelegateAction("Regenerate", redo, undo));
                            transaction.Add(new DelegateAction("SkipRegeneration", undo, redo));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends manipulation for the tracked grid factories and removes all manipulation nodes. It
        /// does nothing if the tracking list has not been created.
        /// </summary>
        private void RemoveManipulationNodes()
        {
            if (_manipulatedGridNodeOnSurfaceFactories is null) return;

            // Since removing manipulationNodes is not part of the recorded actions! 
            if (Model is not null)
            {
                // The teardown runs under suppression so that unsubscribing and removing the
                // temporary transformations add no undo entries.
                using (Model.ActionStack.Suppress())
                {
                    foreach (var gridNodeFactory in _manipulatedGridNodeOnSurfaceFactories)
                    {
                        if (gridNodeFactory.SurfaceNode is not null)
                        {
                            gridNodeFactory.SurfaceNode.PropertyChanged -= OnGridNodeOnSurfacePropertyChanged;
                        }

                        gridNodeFactory.SkipRegeneration = false;
                        gridNodeFactory.RemoveTemporalToWorldTransformation();
                    }
                }
            }

            // The list is cleared even when Model is null, although in that case the handlers and
            // temporary transformations are left untouched.
            _manipulatedGridNodeOnSurfaceFactories.Clear();
            
            // Entries in _observers that are not scene node factories are skipped by the
            // null-conditional call.
            for (var i = 0; i < _observers.Count; i++)
            {
                (_observers[i] as LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>)?.RemoveAllManipulationNodes();
            }

            if (_translator is not null)
            {
                _translator.PropertyChanged -= OnTranslatorPropertyChanged;
            }
        }
        
        /// <summary>
        /// Each surface node is moved back by the inverse of its temporary world transformation, so
        /// the factory reads its parameters in its own space. It is then moved forward again. For
        /// example, a temporary shift of (5,0,0) is undone with (-5,0,0) and applied again
        /// afterwards.
        /// </summary>
        private void UpdateManipulatedGridNodeOnSurfaceFactories()
        {
            foreach (var group in _manipulatedGridNodeOnSurfaceFactories)
            {
                var node = group.SurfaceNode;
                var transformation = node.TmpToWorldTransformation();
                if (transformation is not null)
                {
                    node.Transform(transformation.Inverse);
                }

                // Regeneration stays off while caches are invalidated and the transformation and
                // counts are recomputed, so the changes in between trigger nothing. A single
                // explicit Regenerate follows at the end.
                group.SkipRegeneration = true;
                group.InvalidateCachedValues();
                group.UpdateTransformationFromSurfaceNode();
                group.ComputeCountFromStep(true, true, group.RecomputeOnChange);
                node.Transform(transformation);
                group.SkipRegeneration = false;
                group.Regenerate();
            }
        }
        
        /// <summary>
        /// Flags the node as a temporary opening line, which lets
        /// OnOpeningLineNodeFactoryPropertyChanged find it among the root's children later. The
        /// node is then added to the root and made the only selection.
        /// </summary>
        private void AddOpeningNodeToProject(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
        {
            sceneNode.DP.SetValueFast(BuildingDesign.Helper.IsOpeningTmpNodeProperty, true);
            sceneManager.Root.Children.Add(sceneNode);
            sceneManager.SelectedNodes.SetFrom(sceneNode);
        }
        
        /// <summary>
        /// Runs once per opening placement, because it unsubscribes itself on the first IsEnabled
        /// change. It restores AddNodeToEditor and SnapToWorkingPlane from the values popped under
        /// their keys. If no flagged line node is found, the open transaction is discarded.
        /// </summary>
        private void OnOpeningLineNodeFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LineNodeFactory.IsEnabled)) return;

            var l = sender as LineNodeFactory;
            l.PropertyChanged -= OnOpeningLineNodeFactoryPropertyChanged;
            l.AddNodeToEditor = _sceneEditor.ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("OpeningNodeFactory.AddNodeToEditor");
            Snapper.Settings.SnapToWorkingPlane = _sceneEditor.ModellingHelper.PopValue<bool>("OpeningNodeFactory.SnapToWorkingPlane");
            if (SceneManager.Root.Children.FirstOrDefault(n => n.Value<bool>(BuildingDesign.Helper.IsOpeningTmpNodeProperty)) is not GeometryNode<Line> lineNode)
            {
                Model.ActionStack.DiscardCurrentTransaction();
                return;
            }

            SceneManager.Root.Children.Remove(lineNode);
            _sceneEditor.SceneManager.SelectedNodes.Remove(lineNode);
            // The endpoints are moved into world space with the node's global transformation when
            // it has one, and are used as they are otherwise.
            var pts = new[] { lineNode.Geometry.Start, lineNode.Geometry.End };
            lineNode.GlobalTransformation?.TransformPoints(pts);
            // Opening height and sill height come from application settings, not from the drawn
            // line.
            var opH = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Opening.Helper.DefaultOpeningHeightProperty);
            var opSH = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Opening.Helper.DefaultOpeningSillHeightProperty);
            var opening = BuildingDesign.Opening.Helper.AddWindowToWall(pts, opH, opSH, this);
            if (opening is not null)
            {
                SceneManager.SelectedNodes.SetFrom(opening);
            }
            // The transaction ends whether or not a window was created. The opening is selected
            // only when creation returned a node.
            Model.ActionStack.EndTransaction();
        }
}
