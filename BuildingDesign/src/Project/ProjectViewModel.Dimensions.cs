/*
 * Reacts to scene and selection changes in the project view model. It moves the axis node when the
 * current room or area moves, and subscribes observers to the scene editor. It rebuilds
 * measurement dimensions for a single selected node, moves a DXF or map node so a picked point
 * becomes the origin, and handles light-listener events that mark results obsolete. It also
 * reloads a changed CAD drawing and recomputes building meshes with holes cut for openings.
 * RegenerateDimensions fills two dimension lists and a set of nodes, lets GeneratingDimensions
 * subscribers extend them, and then hands them to the editor's DimensionHelper. Every exit path of
 * RegenerateDimensions resets WillRegenerateDimensions.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.WPF;
using LorsaRa.UI.WPF;
using BuildingDesign.CAD;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.Opening;
using BuildingDesign.Report;
using BuildingDesign.Room;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WW.Cad.Drawing;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

using Point = System.Windows.Point;
using Vector = LorsaRa.Math.LinearAlgebra.Vector3;
using Math = LorsaRa.Math;
using System.Collections.Immutable;
using LorsaRa.Modelling.WPF.Scene;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using PolygonMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.PolygonMesh;
using SimpleMesher = LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher;

namespace BuildingDesign.Project
{
	public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
	{
        /// <summary>
        /// Moves the PropertyChanged subscription from the old room to the new one, so only the
        /// current room's moves reach OnCurrentRoomPropertyChanged. The axis node and trackball are
        /// then reset for the new selection.
        /// </summary>
        void OnCurrentRoomChanged(Room.Room oldValue, Room.Room newValue)
		{
			if (oldValue != null)
				(oldValue as NotifyPropertyChange).PropertyChanged -= OnCurrentRoomPropertyChanged;
			if (newValue != null)
				(newValue as NotifyPropertyChange).PropertyChanged += OnCurrentRoomPropertyChanged;

			// The cast gives both operands of ?? a common type. With no current room the current
			// area is used, and that may also be null.
			CurrentRoomOrArea = (ISceneNode<Vector>)CurrentRoom ?? CurrentArea;
			PlaceAxisNode(null, null);
			ResetTrackball();
		}

		void OnCurrentRoomPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only global transformation changes matter here. While IsManipulatingOn is true, this
			// handler does not re-place the axis node.
			if (e.SinglePropertyName() == "GlobalTransformation")
			{
				if (IsManipulatingOn == false)
				{
					PlaceAxisNode(null, null);
				}
			}
		}

		/// <summary>
		/// Same rule as the room handler, for the current area.
		/// </summary>
		void OnCurrentAreaPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.SinglePropertyName() == "GlobalTransformation")
			{
				if (IsManipulatingOn == false)
				{
					PlaceAxisNode(null, null);
				}
			}
		}

		void OnObserversChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed observers are unsubscribed before added ones are subscribed. OfType skips
            // entries that are not ObserverBase<Vector>.
            if (e.OldItems != null)
            {
                foreach (ObserverBase<Vector> observer in e.OldItems.OfType<ObserverBase<Vector>>())
                {
                    observer.UnSubscribe(SceneEditor);
                }
            }

            if (e.NewItems != null)
            {
                foreach (ObserverBase<Vector> observer in e.NewItems.OfType<ObserverBase<Vector>>())
                {
                    observer.Subscribe(SceneEditor);
                }

                // Runs only when items were added, so a pure removal does not update the
                // manipulation nodes.
                UpdateManipulationNodes();
            }
        }

        void RegenerateDimensions()
        {
            // Without a dimension helper this returns before the old overlay is cleared. Every
            // later exit runs after the clear and leaves the overlay empty.
            if (SceneEditor?.DimensionHelper == null)
            {
                WillRegenerateDimensions = false;
                return;
            }

            // Clear old dimensions
            RegisterChangesForNodesWithDimensions(false);
            SceneEditor.DimensionHelper.Clear();

            // Only compute if ShowDimensionsOfSelectedNodes is on
            if (!ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ShowDimensionsOfSelectedNodesProperty))
            {
                WillRegenerateDimensions = false;
                return;
            }

            // Can't have dimensions for vanishing points
            if (!(SceneEditor?.CurrentRenderWindow?.SceneViewer?.Camera is LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode))
            {
                WillRegenerateDimensions = false;
                return;
            }

            // Only for one selected item
            if (SceneEditor.SceneManager.SelectedNodes.Count != 1)
            {
                WillRegenerateDimensions = false;
                return;
            }

            var selectedItem = SceneEditor.SceneManager.SelectedNodes[0];
            if (selectedItem == null || !selectedItem.IsVisibleInStructure())
            {
                WillRegenerateDimensions = false;
                return;
            }
            // Don't do it for fake nodes
            if (selectedItem.Parent == null)
            {
                WillRegenerateDimensions = false;
                return;
            }
            // Don't generate dimensions for nodes that are disabled and we are not actively creating a
            // new node
            if (!selectedItem.IsEnabledInStructure && ActiveFactory == null)
            {
                WillRegenerateDimensions = false;
                return;
            }

            // Collects the nodes whose changes should trigger a regeneration. The set keeps the
            // room from being stored once per geometry.
            HashSet<ISceneNode<Vector>> dimensionedNodes = new HashSet<ISceneNode<Vector>>();

            // dimensions2 receives entries from AddDimensions and GetDimensionsData; dimensions1
            // receives entries from AddPositionDimensions1. Each list becomes its own batch at the
            // end.
            List<IDimensionData<Vector>> dimensions2 = new List<IDimensionData<Vector>>();
            List<IDimensionData<Vector>> dimensions1 = new List<IDimensionData<Vector>>();
            
            // Get the semantic of the selected item
            string semantic = Helper.Semantic(selectedItem);
            // The camera view matrix is passed to the position helpers and to the event args.
            MatrixD3 cameraSpaceToWorldMatrix = Helper.Camera(Model).View.ToMatrixD3();

			// Do the semantic dependent dimensions
			if (_hiddenSemantics.Contains(semantic) || semantic == "Object" || semantic == "SolarTube")
			{
                var room = Helper.FindSemanticParent(selectedItem, "Room");
                foreach (var geometry in selectedItem.ThisAndAllChildren().OfType<IGeometryNode>())
				{
                    if (!geometry.IsEnabledInStructure || !geometry.IsVisibleInStructure())
						continue;

                    // Recording the length before the call lets count < dimensions2.Count tell
                    // whether this geometry added anything. For example, 4 before and 6 after
                    // means two new entries, and position dimensions are added.
                    int count = dimensions2.Count;
                    Report.Helper.AddDimensions(geometry, dimensions2);

                    // Do this only if there are dimensions
                    if (count < dimensions2.Count && room != null)
                    {
                        Report.Helper.AddPositionDimensions1(geometry, room, new [] {semantic}, room.GlobalTransformation, cameraSpaceToWorldMatrix, dimensions1, null);
                        dimensionedNodes.Add(room);
                    }

                    // Here the geometry is registered even when it produced no dimensions.
                    dimensionedNodes.Add(geometry);
				}
			}
			// Building geometries get only their own dimensions, and only those that produced some
			// are registered.
			if (semantic == "BuildingGeometry")
			{
				foreach (var geometry in selectedItem.ThisAndAllChildren().OfType<IGeometryNode>())
				{
                    if (!geometry.IsEnabledInStructure || !geometry.IsVisibleInStructure())
						continue;
                    int count = dimensions2.Count;
                    Report.Helper.AddDimensions(geometry, dimensions2);

					if (count < dimensions2.Count)
						dimensionedNodes.Add(geometry);
				}
			}
			else if (semantic == "Opening")
			{
                var room = Helper.FindSemanticParent(selectedItem, "Room");
                foreach (var geometry in selectedItem.ThisAndAllChildren().OfType<IGeometryNode>())
				{
                    // Hidden or disabled geometries in the opening's subtree are skipped.
                    if (!geometry.IsEnabledInStructure || !geometry.IsVisibleInStructure())
						continue;

					int count = dimensions2.Count;
                    Report.Helper.AddDimensions(geometry, dimensions2);

                    // For openings add also the opening height together with the parapet height
                    var parapetHeight = OpeningDimension.GetParapetHeight(geometry);
                    // Builds a label of the form opening height followed by parapet height in
                    // parentheses. Both values are formatted by FormatDimensionText.
                    string baseText = Report.Helper.FormatDimensionText(OpeningDimension.GetOpeningHeight(geometry)) + " (" +
                        Report.Helper.FormatDimensionText(parapetHeight) + ")";
                    // count is passed so only the entries added for this geometry are used.
                    Report.Helper.GenerateOpeningDimensionDataFromHorizontalDimensions(dimensions2, count, baseText);

					// Do this only if there are dimensions
					if (count < dimensions2.Count && room != null)
					{
                        // If the opening lies in a wall, ceiling or floor remove the dimensions along its normal
                        var wallNode = Helper.FindSemanticParent(selectedItem, "Wall", "Ceiling", "Floor");
                        if (wallNode != null)
                        {
                            // Passes count and the wall plane's world normal so the removal works
                            // on this geometry's entries.
                            Report.Helper.RemoveDimensions(dimensions2, count, wallNode.WorldSpacePlaneNormal());
                        }

						// Position dimensions are measured for the selected opening relative to
						// its room.
						Report.Helper.AddPositionDimensions1(selectedItem, room, new[] { "Opening" }, room.GlobalTransformation, cameraSpaceToWorldMatrix, dimensions1, null);
						dimensionedNodes.Add(geometry);
                        dimensionedNodes.Add(room);
					}
				}
			}
			else if (semantic == "Room")
			{
				// A room is registered with the openings found under it, so edits to those
				// openings regenerate the room's dimensions.
				dimensionedNodes.Add(selectedItem);

                // Add room openings
                Helper.FindSemanticPath(selectedItem, "Opening", dimensionedNodes, true);
                
                // Each floor's dimensions are taken relative to the room, then those along that
                // floor's normal are removed from the floor's own entries.
                foreach (var geometry in Helper.FindSemanticPath(selectedItem, "Floor", false).OfType<IGeometryNode<Vector>>())
				{
					int count = dimensions2.Count;
                    Report.Helper.GetDimensionsData(geometry, selectedItem, dimensions2, false);
                    var geometryNormal = geometry.WorldSpacePlaneNormal();
                    Report.Helper.RemoveDimensions(dimensions2, count, geometryNormal);
				}
			}
			else if (semantic == "Wall" || semantic == "Floor" || semantic == "Ceiling")
			{
                // Only geometry nodes qualify. The parent is the reference for the dimensions and
                // the root of the opening search.
                if (selectedItem is IGeometryNode<Vector>)
                {
                    dimensionedNodes.Add(selectedItem);
                    // Add room openings
                    Helper.FindSemanticPath(selectedItem.Parent, "Opening", dimensionedNodes, true);
                    
                    int count = dimensions2.Count;
                    Report.Helper.GetDimensionsData(selectedItem as IGeometryNode<Vector>, selectedItem.Parent, dimensions2, false);
                    var geometryNormal = selectedItem.WorldSpacePlaneNormal();
                    Report.Helper.RemoveDimensions(dimensions2, count, geometryNormal);
                }
            }
            else if (semantic == "EvaluatedPointsGroup" || semantic == "EvaluatedPoint")
            {
                // If this is an evaluated item it has only position parameters
                var room = Helper.FindSemanticParent(selectedItem, "Room");
                // Evaluated points get position dimensions only, and only when they sit inside a
                // room.
                if (room != null)
                {
                    dimensionedNodes.Add(room);
                    // Add room openings
                    Helper.FindSemanticPath(selectedItem.Parent, "Opening", dimensionedNodes, true);

                    Report.Helper.AddPositionDimensions1(selectedItem, room, new[] { "EvaluatedPoint" }, room.GlobalTransformation, cameraSpaceToWorldMatrix, dimensions1, null);
                }
            }

            // Subscribers get the same lists and set that are batched below, so anything they add
            // is included.
            if (GeneratingDimensions != null)
			{
                var eventArgs = new GeneratingDimensionsEventArgs(selectedItem, cameraSpaceToWorldMatrix, dimensionedNodes, dimensions1, dimensions2);
				GeneratingDimensions(this, eventArgs);
			}

            // Add as batches
            SceneEditor.DimensionHelper.DimensionBatches.Add(CreateDimension2Batch(dimensions2.ToArray()));
			// Size entries and position entries are batched separately. Only the position batch
			// gets the extra 0.006 argument.
			SceneEditor.DimensionHelper.DimensionBatches.Add(CreateDimension1Batch(dimensions1.ToArray(), 0.006));

			// Set the dimensioned nodes so we can regenerate when they are changed/deleted
			SceneEditor.DimensionHelper.SetSceneNodes(dimensionedNodes.ToArray());

			// Update overlay
			RegisterChangesForNodesWithDimensions(true);
			// The overlay is redrawn only after the batches and nodes are in place.
			SceneEditor.DoUpdateOverlay();

			WillRegenerateDimensions = false;
		}

        bool OnCanMoveToBeginningOfCoordinates()
        {
            var sceneNode = SelectedItem as ISceneNode<Vector>;
            // A null or non-scene selection gives a null semantic, which makes the command
            // unavailable.
            var semantic = sceneNode == null ? null : Helper.Semantic(sceneNode);
            return semantic == "Dxf" || semantic == "Map";
        }

        void OnMoveToBeginningOfCoordinates()
        {
            // Requires an OriginSelector among Observers, since First throws when none exists. The
            // handler is attached after the command starts, so it sees the selector being turned
            // off later.
            var factory = Observers.OfType<OriginSelector>().First();
            OnManipulatorCommand(factory);
            factory.PropertyChanged += MoveToBeginningOfCoordinatesSelectorDisabled;
        }

        /// <summary>
        /// One-shot handler: it detaches itself as soon as the selector reports IsEnabled false.
        /// Detaching happens before the selection check, so it is removed even when nothing is
        /// selected.
        /// </summary>
        void MoveToBeginningOfCoordinatesSelectorDisabled(object sender, PropertyChangedEventArgs e)
        {
            var factory = sender as OriginSelector;
            if (factory == null)
                return;

            if (e.SinglePropertyName() == "IsEnabled" 
                && !factory.IsEnabled)
            {
                factory.PropertyChanged -= MoveToBeginningOfCoordinatesSelectorDisabled;

                var sceneNode = SelectedItem as ISceneNode<Vector>;
                if (sceneNode == null)
                    return;

                var editorData = factory.EditorData;
                var lastPosition = editorData.LastConfirmedPosition;
                // The node is translated by the negated confirmed point. A point picked at (5, 2,
                // 0) gives a translation of (-5, -2, 0), which puts that point at the origin.
                lastPosition.Negate();

                sceneNode.Transform(MatrixD3.Translation(lastPosition));
                // The camera is zoomed to the moved node.
                OnZoomSelectedNodesCamera();
            }
        }

        void OnToggleResultsOverview()
        {
            ResultsOverviewViewModel.IsEnabled = !ResultsOverviewViewModel.IsEnabled;
        }

        /// <summary>
        /// Detaches itself from BeforeRendering before regenerating, so each subscription triggers
        /// at most one regeneration.
        /// </summary>
        void RegenerateBuildingsToRegenerateBeforeRendering(object sender, EventArgs e)
        {
            (sender as IRenderWindowHost).BeforeRendering -= RegenerateBuildingsToRegenerateBeforeRendering;
            RegenerateBuildingsToRegenerate();
        }

        /// <summary>
        /// Runs when a node changed after a light computation. The node is unregistered, its
        /// illuminated meshes are dropped and it is flagged as obsolete. The user then sees a
        /// temporary message.
        /// </summary>
        void OnLightSceneListenerMarkNodeComputationObsolete(object sender, ValueEventArgs<ISceneNode<Vector>> e)
        {
            var changedNode = e.Value;

            // Remove the node from computed values as it has been changed
            _lightSceneListener.RegisterNodeChanges(changedNode, false);

            // Set the node as computation-obsolete
            changedNode.ClearIlluminatedMeshes();
            changedNode.DP.SetValueFast(Computations.Helper.ComputationIsObsoleteProperty, true);

            // Message
            ManipulatorMessage = Properties.Resources.ObsoleteResults;
            ClearMessageAfterWhile();
        }

        /// <summary>
        /// Clears the node's computed values against its parent, then queues recreation of its view
        /// and a min/max illumination update for the next render.
        /// </summary>
        void OnLightSceneListenerClearNodeComputation(object sender, ValueEventArgs<ISceneNode<Vector>> e)
        {
            var previousState = e.Value;

            // Reset computation mesh of node
            LightCalculator.ClearComputedValues(previousState, previousState.Parent);

            // Regenerate graphics
            SceneEditor.CurrentRenderWindow.SceneViewer.EnqueViewRecreation(previousState);
            EnqueMinMaxIlluminationUpdateOnNextRender();
        }

        void OnLightSceneListenerUpdateViewModeMinMaxIllumination(object sender, EventArgs e)
        {
            EnqueMinMaxIlluminationUpdateOnNextRender();
        }

        void OnCADDrawingChanged(object sender, ValueEventArgs<string> e)
        {
            ISceneNode<Vector> dxfNode = null;
            // The first Dxf node whose Tag string equals the changed file path is the one
            // reloaded. If no node matches, the event is ignored.
            foreach (var cadNode in Helper.FindSemanticPath(SceneEditor.Scene, "Dxf", false))
            {
                if (string.Equals(cadNode.Tag as string, e.Value))
                {
                    dxfNode = cadNode;
                    break;
                }
            }

            if (dxfNode == null)
                return;

            var showQuestion = new MessageBoxData(string.Format(Properties.Resources.ReloadDxfQuestionFormat, Path.GetFileName(e.Value)), ApplicationInfo.Instance.Name, BradazaMessageBoxButton.YesNo, BradazaMessageBoxImage.Question, BradazaMessageBoxResult.Yes);
            var result = NavigationService.Current.ShowMessageBox(showQuestion);
            // Any answer other than Yes leaves the drawing as it is.
            if (result != BradazaMessageBoxResult.Yes)
                return;

            // Removal and re-import run inside one transaction on the model's action stack.
            using (Model.ActionStack.BeginTransaction(Properties.Resources.DxfImport))
            {
                // The new import reuses the old node's transformation and drawing units. If it
                // returns null, the old node is kept.
                var newDxfNode = _cadDrawingService.ImportCADDrawing(e.Value, dxfNode.Transformation, CreateColorFactory(), dxfNode.Value<WW.Cad.Model.DrawingUnits>(BuildingDesign.Helper.DrawingUnitsProperty));
                if (newDxfNode != null)
                {
                    LorsaRa.Modelling.Scene.Nodes.Helper.RemoveFromParent(dxfNode);
                    AddDxfNode(newDxfNode);
                }
            }
        }

        /// <summary>
        /// Fills the context for the room and building, then builds fake openings first, because
        /// the building and wall steps read context.FakeOpenings. Building geometries are skipped
        /// when only room walls are to be regenerated. The context is cleared at the end, so it
        /// holds nothing between calls.
        /// </summary>
        static void RegenerateGeometryMeshes(ISceneNode<Vector> room, ISceneNode<Vector> building, OpeningRegenerationContext context)
        {
            context.Fill(room, building);

            // Generate fake openings and clear old ones for building geometries
            // Do not recreate the whole building
            Opening.Helper.GenerateFakeOpenings(context.Openings, context.FakeOpenings, context.AddedParts);
            if (!context.RegenerateOnlyRoomWalls)
            {
                GenerateBuildingGeometryMeshes(context.BuildingGeometries, context.Openings, context.FakeOpenings, context.AddedParts);
			}
            // Wall geometries
            GenerateWallGeometryMeshes(context.WallNodes, context.Openings, context.FakeOpenings);
            // Opening liners
            GenerateOpeningLiningGeometries(context.Openings, OpeningLiningType.Whole);
            // Openings glass and frame
            GenerateOpeningGlassAndFrameGeometries(context.Openings);

            context.Clear();
        }

        /// <summary>
        /// With no real openings, every building geometry's stored mesh is cleared; fake openings
        /// and added parts are not used then. Otherwise each geometry is processed in parallel.
        /// Each iteration writes only to its own geometry, while the shared lists are only read.
        /// </summary>
        static void GenerateBuildingGeometryMeshes(HashSet<IGeometryNode> buildingGeometries, List<IGeometryNode> openings, List<IGeometryNode> fakeOpenings,
            List<Vector[]> addedParts)
        {
			if (openings.Count == 0)
            {
                foreach (var buildingGeometry in buildingGeometries)
                {
                    buildingGeometry.DP.ClearValueFast(Opening.Helper.GeometryMeshProperty);
                }
                return;
			}

			Parallel.ForEach(buildingGeometries, buildingGeometry =>
			{
                var material1D = buildingGeometry.Material.MeshParameters as ISurfaceMeshParameters<Vector>;
				// The same surface parameters serve as both mesh parameter arguments.
				var meshAttributes2D = material1D;
                // Real and fake openings are cut together. A null result means no mesh is stored
                // for this geometry.
                PolygonMesh holeMesh = Opening.Helper.CutOpeningHoles(buildingGeometry, openings.Concat(fakeOpenings), material1D, meshAttributes2D);
				if (holeMesh != null)
				{
                    if (addedParts.Count > 0)
                    {
                        // Combines the inverse of the geometry's global transformation with the
                        // inverse of the mesh's own transformation, if it has one, for meshing the
                        // added polygons.
                        var buildingGeometryMatrix = buildingGeometry.GlobalTransformation.ToMatrixD3();
                        var transformationMatrix = buildingGeometryMatrix.Inverse;
                        if (holeMesh.Transformation != null)
                            transformationMatrix.Append(holeMesh.Transformation.Inverse.ToMatrixD3());
                        foreach (var addedPart in addedParts)
                        {
                            // An added part is meshed into this geometry only if at least one of
                            // its points intersects the geometry within a tolerance of 0.0001.
                            if (addedPart.Any(p => buildingGeometry.Intersectable.Intersects(p, 0.0001)))
                            {
                                SimpleMesher.MeshPolygon(addedPart, transformationMatrix, holeMesh, meshAttributes2D.RequiredSurfaceChannels);
                            }
                        }
                    }

                    buildingGeometry.DP.SetValueFast(Opening.Helper.GeometryMeshProperty, holeMesh);
				}
				else
				{
					buildingGeometry.DP.ClearValueFast(Opening.Helper.GeometryMeshProperty);
				}
			});
		}
	}
}
