/*
 * Builds the working-plane axis marker, reacts to plugins being activated, creates the data
 * objects behind the node-creation wizards, and works out where a working plane should sit for a
 * given node. When plugins are added, their commands are wired into toolbar groups and the shared
 * command list, and scene listeners, computation and view-mode commands and services are then set
 * up again. Each wizard factory method collects the matching factories from the model's factory
 * provider and picks a parent node. It then hands these to a wizard data object as an ordered list
 * of pages, starting at startingPageIndex.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
{
        /// <summary>
        /// Adds a disabled group under the working plane: three cylinders from one primitive
        /// (yellow rotated a quarter turn about E3, light gray unrotated, red rotated a quarter
        /// turn about E1) and two light gray discs tagged "WorkingPlanePlane".
        /// </summary>
        private void AddWorkingPlaneAxisNode(ISceneNode<Vector3> workingPlane)
        {
            // Repeated calls add nothing once a child carries the "WorkingPlaneAxis" semantic,
            // because the group built below is tagged with it.
            if (workingPlane.Children.Any(delegate(ISceneNode<Vector3> n)
            {
                string semantic = Helper.Semantic(n);
                return semantic == "WorkingPlaneAxis";
            }))
            {
                return;
            }
            GroupNode groupNode = new GroupNode();
            double minLength = 2.0;
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Cylinder primitive = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Cylinder(0.05, minLength, true);
            SurfaceMaterial<Vector3> material = new SurfaceMaterial<Vector3>(SurfaceModes.Solid, new ColorBrush(LorsaRa.Common.Colors.Colors.Yellow), Helper.DefaultMeshParameters);
            GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Cylinder> geometryNode = primitive.Node3D(material);
            geometryNode.Transform(LorsaRa.Math.LinearAlgebra.MatrixD3.Rotation(Vector3.E3, 1.5707963267948966));
            groupNode.Children.Add(geometryNode);
            SurfaceMaterial<Vector3> material2 = new SurfaceMaterial<Vector3>(SurfaceModes.Solid, new ColorBrush(LorsaRa.Common.Colors.Colors.LightGray), Helper.DefaultMeshParameters);
            GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Cylinder> geometryNode2 = primitive.Node3D(material2);
            groupNode.Children.Add(geometryNode2);
            SurfaceMaterial<Vector3> material3 = new SurfaceMaterial<Vector3>(SurfaceModes.Solid, new ColorBrush(LorsaRa.Common.Colors.Colors.Red), Helper.DefaultMeshParameters);
            GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Cylinder> geometryNode3 = primitive.Node3D(material3);
            geometryNode3.Transform(LorsaRa.Math.LinearAlgebra.MatrixD3.Rotation(Vector3.E1, 1.5707963267948966));
            groupNode.Children.Add(geometryNode3);
            // The disc's Size2 is half the cylinder length, so with minLength 2.0 it is 1.0.
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse primitive2 = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse(new Size2(minLength / 2.0));
            GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse> geometryNode4 = primitive2.Node3D(material2);
            geometryNode4.Transform(LorsaRa.Math.LinearAlgebra.MatrixD3.Rotation(Vector3.E1, 1.5707963267948966));
            geometryNode4.SetSemantic("WorkingPlanePlane");
            groupNode.Children.Add(geometryNode4);
            // A second disc shares primitive2 and the gray material but is rotated the opposite
            // way about E1.
            GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse> geometryNode5 = primitive2.Node3D(material2);
            geometryNode5.Transform(LorsaRa.Math.LinearAlgebra.MatrixD3.Rotation(Vector3.E1, -1.5707963267948966));
            geometryNode5.SetSemantic("WorkingPlanePlane");
            groupNode.Children.Add(geometryNode5);
            // The tag is what the guard at the top looks for; removing it would let each call
            // stack another marker.
            groupNode.SetSemantic("WorkingPlaneAxis");
            groupNode.IsEnabled = false;
            workingPlane.Children.Add(groupNode);
        }
        /// <summary>
        /// Handles changes to the project's active plugins. Reset is rejected with
        /// NotSupportedException and Move is ignored. Added plugins are wired in, while removals
        /// only reach the value clearing at the end.
        /// </summary>
        private void OnProjectActivePluginsChanged(NotifyCollectionChangedEventArgs e, bool openingProject)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                throw new NotSupportedException();
            }
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                return;
            }
            // A Remove action has no NewItems, so nothing is registered for it, but computed
            // values are still cleared below when not opening a project.
            if (e.NewItems != null)
            {
                // This dictionary is shared by all new plugins. Each plugin adds its own toolbar
                // commands through FillPluginCommands, and they are merged only after the loop.
                Dictionary<string, List<ToolBarCommands>> dictionary = new Dictionary<string, List<ToolBarCommands>>();
                foreach (BuildingDesign.Plugin.IPlugin item in e.NewItems)
                {
                    foreach (KeyValuePair<string, List<IndexedCommandsNames>> coreCommand in item.CoreCommands)
                    {
                        List<ToolBarCommands> list = new List<ToolBarCommands>();
                        foreach (IndexedCommandsNames item2 in coreCommand.Value)
                        {
                            // Core command names are looked up by name in the existing command
                            // list, and names with no match are dropped. Commands that the plugins
                            // add to the list only after this loop cannot be found here, even from
                            // a plugin processed earlier in the same batch.
                            IRelayCommand[] source = item2.CommandsNames?.Select((string c) => base.Commands.FirstOrDefault(c))?.NonNull()?.ToArray();
                            // An entry where no name resolved adds no toolbar group.
                            if (source == null || source.Length == 0)
                            {
                                continue;
                            }
                            int index = item2.Index;
                            list.Add(new ToolBarCommands(index, source));
                        }
                        AddCommands(coreCommand.Key, list);
                    }
                    item.FillPluginCommands(dictionary, this);
                    // OnActivated runs inside the model action stack's Suppress scope, which ends
                    // when the using block disposes it.
                    using (base.Model.ActionStack.Suppress())
                    {
                        item.OnActivated(this);
                    }
                }
                foreach (KeyValuePair<string, List<ToolBarCommands>> item3 in dictionary)
                {
                    AddCommands(item3.Key, item3.Value);
                    foreach (ToolBarCommands item4 in item3.Value)
                    {
                        foreach (ToolBarCommands.CommandParameterPair command in item4.Commands)
                        {
                            // A plugin command is added to the shared list only if no command with
                            // that name exists yet, so a duplicate name keeps the first command.
                            if (base.Commands.FirstOrDefault(command.Command.Name) == null)
                            {
                                base.Commands.Add(command.Command);
                            }
                        }
                    }
                }
                // Scene listeners, computation and view mode commands and services are set up again
                // only after every new plugin is active.
                LightSceneListener.RegisterProjectSceneChanges(base.Model.Scene(), LightCalculator.ComputationMethods);
                AddComputationCommands();
                AddToggleViewModeItemsCommands();
                InitServices();
            }
            // Clearing is skipped while a project is being opened.
            if (!openingProject)
            {
                _lightCalculator.ClearComputedValues();
            }
        }
        /// <summary>
        /// Room wizard data has no parent node. It gets a third dynamic-properties page only when
        /// the data reports required additional property groups; otherwise it has just the factory
        /// and base pages.
        /// </summary>
        private BuildingDesign.Node.Wizard.Data CreateRoomWizardData(BuildingDesign.Node.Factories.Factory factory, int startingPageIndex = 0)
        {
            ValidationHelper.ValidateNonNullArgument(factory, "factory");
            // Only Room factories are offered on the factory page, with the passed factory as the
            // initial choice.
            BuildingDesign.Room.Factories.Factory[] factories = base.Model.FactoryProvider.Factories.OfType<BuildingDesign.Room.Factories.Factory>().ToArray();
            BuildingDesign.Room.Wizard.Data data = new BuildingDesign.Room.Wizard.Data(this, null);
            if (!data.RequiredRoomAditionalPropertyGroups.IsNullOrEmpty())
            {
                data.SetPages(startingPageIndex, new IViewModel[3]
                {
                    new BuildingDesign.Room.Wizard.RoomFactoryPageData(data, factories, factory),
                new BuildingDesign.Room.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider),
                new BuildingDesign.Room.Wizard.DynamicPropertiesPageData(data)
                });
            }
            else
            {
                data.SetPages(startingPageIndex, new IViewModel[2]
                {
                    new BuildingDesign.Room.Wizard.RoomFactoryPageData(data, factories, factory),
                new BuildingDesign.Room.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider)
                });
            }
            return data;
        }
        /// <summary>
        /// Area wizard data is parented to the model's scene root. Both branches supply the same
        /// factory, base and dynamic-properties pages.
        /// </summary>
        private BuildingDesign.Node.Wizard.Data CreateAreaWizardData(BuildingDesign.Node.Factories.Factory factory, int startingPageIndex = 0)
        {
            ValidationHelper.ValidateNonNullArgument(factory, "factory");
            ISceneNode<Vector3> sceneNode = base.Model.Scene();
            BuildingDesign.Area.Factories.Factory[] factories = base.Model.FactoryProvider.Factories.OfType<BuildingDesign.Area.Factories.Factory>().ToArray();
            BuildingDesign.Area.Wizard.Data data = new BuildingDesign.Area.Wizard.Data(this, sceneNode);
            if (!data.RequiredAreaAditionalPropertyGroups.IsNullOrEmpty())
            {
                data.SetPages(startingPageIndex, new IViewModel[3]
                {
                    new BuildingDesign.Node.Wizard.NodeFactoryPageData(data, factories, factory),
                new BuildingDesign.Node.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider),
                new BuildingDesign.Area.Wizard.DynamicPropertiesPageData(data)
                });
            }
            else
            {
                data.SetPages(startingPageIndex, new IViewModel[3]
                {
                    new BuildingDesign.Node.Wizard.NodeFactoryPageData(data, factories, factory),
                new BuildingDesign.Node.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider),
                new BuildingDesign.Area.Wizard.DynamicPropertiesPageData(data)
                });
            }
            return data;
        }
        /// <summary>
        /// Building geometry is created under the current building.
        /// </summary>
        private BuildingDesign.Node.Wizard.Data CreateBuildingGeometryWizardData(BuildingDesign.Node.Factories.Factory factory, int startingPageIndex = 0)
        {
            ValidationHelper.ValidateNonNullArgument(factory, "factory");
            ISceneNode<Vector3> sceneNode = CurrentBuilding;
            // With no current building, the AddBuilding command runs first and its result is read
            // back from SelectedItem. If the selection is then not a scene node, the data is built
            // with a null parent.
            if (sceneNode == null)
            {
                ExecuteCommand("AddBuilding", null);
                sceneNode = SelectedItem as ISceneNode<Vector3>;
            }
            BuildingDesign.Building.Factories.BuildingGeometryNodeFactory[] factories = base.Model.FactoryProvider.Factories.OfType<BuildingDesign.Building.Factories.BuildingGeometryNodeFactory>().ToArray();
            BuildingDesign.Building.Wizard.Data data = new BuildingDesign.Building.Wizard.Data(this, sceneNode);
            data.SetPages(startingPageIndex, new IViewModel[2]
            {
                new BuildingDesign.Building.Wizard.BuildingGeometryFactoryPageData(data, factories, factory),
            new BuildingDesign.Node.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider)
            });
            return data;
        }

        /// <summary>
        /// The new point goes into the first evaluated-points group found from the selection, but
        /// only if it is a CustomEvaluatedPointsGroup; otherwise the data receives null. The title
        /// argument is not passed on here.
        /// </summary>
        private BuildingDesign.Node.Wizard.Data CreateEvaluatedPointWizardData(BuildingDesign.Node.Factories.Factory factory, string title, int startingPageIndex = 0)
        {
            ValidationHelper.ValidateNonNullArgument(factory, "factory");
            CustomEvaluatedPointsGroup item = GetEvaluatedPointsGroupFromSelectedItems().FirstOrDefault() as CustomEvaluatedPointsGroup;
            BuildingDesign.EvaluatedPoints.Factories.Factory[] factories = base.Model.FactoryProvider.Factories.OfType<BuildingDesign.EvaluatedPoints.Factories.Factory>().ToArray();
            BuildingDesign.EvaluatedPoints.Wizard.Data data = new BuildingDesign.EvaluatedPoints.Wizard.Data(this, item);
            data.SetPages(startingPageIndex, new IViewModel[2]
            {
                new BuildingDesign.Node.Wizard.NodeFactoryPageData(data, factories, factory),
            new BuildingDesign.Node.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider)
            });
            return data;
        }
        /// <summary>
        /// Unlike the other creators, this one accepts a null factory and picks a default from the
        /// filtered list.
        /// </summary>
        private BuildingDesign.Node.Wizard.Data CreateEvaluatedPointsGroupWizardData(BuildingDesign.Node.Factories.Factory factory, int startingPageIndex = 0)
        {
            List<BuildingDesign.Node.Factories.Factory> list = base.Model.GetFactoriesAlongSemantic("EvaluatedPointsGroup").ToList();
            // The grid-in-room group factory is offered only when the current room or area is a
            // Room.
            if (!(CurrentRoomOrArea is BuildingDesign.Room.Room))
            {
                list.Remove((BuildingDesign.Node.Factories.Factory f) => f is BuildingDesign.EvaluatedPointsGroups.Factories.GridEvaluatedPointsGroupInRoomFactory);
            }
            ISceneNode<Vector3> sceneNode = FindSuitableParent("EvaluatedPointsGroup");
            // The array holds the other suitable parents, without the main parent found above.
            ISceneNode<Vector3>[] array = FindSuitableParents("EvaluatedPointsGroup");
            if (array.Length != 0)
            {
                array = array.Except(sceneNode).ToArray();
            }
            IEnumerable<IFactory> observedValueFactories = base.Model.FactoryProvider.FactoriesFor(typeof(BuildingDesign.EvaluatedPoints.ObservedValues.IEvaluatedPointValue));
            // A group factory is dropped when extra parents exist and it is interactive or CAD.
            // Otherwise it is kept if any observed-value factory is not an
            // EvaluatedPointValueFactory or is compatible with it for the current room or area.
            // With no observed-value factories at all, every group factory is dropped.
            list.Remove(delegate (BuildingDesign.Node.Factories.Factory groupFactory)
            {
                if (array.Length != 0 && (groupFactory.IsInteractive || groupFactory.IsCADFactory))
                {
                    return true;
                }
                bool result = false;
                foreach (IFactory item in observedValueFactories)
                {
                    if (!(item is EvaluatedPointValueFactory evaluatedPointValueFactory))
                    {
                        result = true;
                        break;
                    }
                    if (evaluatedPointValueFactory.IsCompatible(groupFactory, CurrentRoomOrArea))
                    {
                        result = true;
                        break;
                    }
                }
                return !result;
            });
            // For example, with factories grid and line left after filtering and factory null,
            // grid is chosen. If filtering emptied the list, First throws
            // InvalidOperationException.
            if (factory == null || !list.Contains(factory))
            {
                factory = list.First();
            }
            BuildingDesign.EvaluatedPointsGroups.Wizard.Data data = new BuildingDesign.EvaluatedPointsGroups.Wizard.Data(this, sceneNode, array);
            data.SetPages(startingPageIndex, new IViewModel[2]
            {
                new BuildingDesign.Node.Wizard.NodeFactoryPageData(data, list.ToArray(), factory),
            new BuildingDesign.Node.Wizard.NodeBasePageData(data, BaseAndHostPropertiesProvider)
            });
            return data;
        }
        /// <summary>
        /// Returns null for a null node. For other nodes the working plane is placed relative to
        /// the nearest Room or Area ancestor, or else the direct parent.
        /// </summary>
        private ITransformation<Vector3, double> GetWorkingPlaneTransformationFromNode(ISceneNode<Vector3> node)
        {
            if (node == null)
            {
                return null;
            }
            ISceneNode<Vector3> sceneNode = node.FindSemanticParent("Room", "Area");
            if (sceneNode == null)
            {
                sceneNode = node.Parent;
            }
            // Openings get a fixed orientation from XZToXY plus a half turn about E1, followed by
            // the parent's global transformation when there is one; their position is not used.
            if (node.Semantic() == "Opening")
            {
                LorsaRa.Math.LinearAlgebra.MatrixD3 left = LorsaRa.Math.LinearAlgebra.MatrixD3.XZToXY;
                left.Append(LorsaRa.Math.LinearAlgebra.MatrixD3.Rotation(Vector3.E1, System.Math.PI));
                return left.AppendIfNotNull(node.Parent?.GlobalTransformation);
            }
            if (sceneNode != null)
            {
                // The node's origin is taken to world space and then into the parent's frame.
                // Transformations that are null are skipped, so they act as identity.
                Vector3 zero = Vector3.Zero;
                node.GlobalTransformation?.TransformPoint(ref zero);
                sceneNode.InverseGlobalTransformation?.TransformPoint(ref zero);
                // Only the second coordinate survives. For example, an origin at (3, 1.2, 5) in
                // the parent frame gives a translation of (0, 1.2, 0), followed by the parent's
                // global transformation if present.
                LorsaRa.Math.LinearAlgebra.MatrixD3 other = LorsaRa.Math.LinearAlgebra.MatrixD3.Translation(new Vector3(0.0, zero.X2, 0.0));
                if (sceneNode.GlobalTransformation != null)
                {
                    return sceneNode.GlobalTransformation.Append(other);
                }
                return other;
            }
            // Reached only when the node has no parent, and therefore no Room or Area ancestor
            // either.
            return node.Transformation;
        }
    }
