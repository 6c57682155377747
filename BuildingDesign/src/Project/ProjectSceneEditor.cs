/*
 * Adds scene-editing pieces to the project view model: a factory for first-level dimension
 * batches, the PDF import command, an undoable action that only refreshes the tree and view, the
 * 3D scene editor host, and small data carriers for opening regeneration, copy-paste and dimension
 * generation. The editor host wires each added render window to the view model and hooks its
 * BeforeRendering event. That hook does per-frame work: it redeploys dimensions when a flag set by
 * UpdateOverlay is pending, advances animations and keeps requesting redraws while any run.
 * Overlay refreshes are therefore deferred until the next frame rather than done at once.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using BuildingDesign.CAD;
using LorsaRa.Common.Collections;
using BuildingDesign.Properties;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace BuildingDesign.Project
{
	public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
	{
		#region Methods
		/// <summary>
		/// The batch places each dimension by searching outward: it starts at a computed initial
		/// distance and moves in 0.002 steps for at most 30 steps, testing against the scene and
		/// other dimensions. For example, the farthest try is 30 × 0.002 = 0.06 past the start, and
		/// the dimension is still added if no free spot was found by then.
		/// </summary>
		public static DimensionDataBatch<Vector3> CreateDimension1Batch(IDimensionData<Vector3>[] dimensions, double minimalDistance = 0.006)
		{
			// Both the text material and the line material use this one color, so labels match
			// their lines.
			ColorSRGB dimensionColor = new(0x00, 0x00, 0x66);

			return new DimensionDataBatch<Vector3>((material, d) =>
			{
				// The factory ignores the dimension data and builds the same kind of line-less
				// dimension from the batch material for every entry.
				return new Dimension1WithoutLines(material);
			})
			{
				TextMaterial = Helper.CreateDimension1TextMaterial(dimensionColor, 8d),
				Material = Helper.CreateDimensionsMaterial(dimensionColor),
				TestVisibility = false,
				DimensionEnd = DimensionEnd.Bottom,
				DimensionsData = dimensions,
				MaxSteps = 30,
				MinimalDistance = 0.002,
				Step = 0.002,
				TestSceneIntersections = true,
				TestDimensionIntersections = true,
				AddDimensionIfMaxStepIsReached = true,
				ComputeInitialDimensionDistance = true
			};
		}
		#endregion

		#region Commands functions (handler)
		/// <summary>
		/// The import takes two user confirmations, file selection and then the settings dialog,
		/// and a node is added only when both succeed and a scene node was produced.
		/// </summary>
		private void OnPdfImport()
		{
			StopManipulators();

			var vm = new PDFImportSettingsViewModel(AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetRequiredService<IPDFDrawingService>());

			vm.FilesFilter = Resources.PDFFiles;
			vm.RenderWindowFactoryContext = "RenderWindow";
			vm.WindowTitle = LorsaRa.Common.Collections.ResourceValue<string>.GetValue("PdfImport");
			vm.ContentSizeQuality = ApplicationSettings.Instance.GetValue(BuildingDesign.Helper.LenghtQualityProperty);
			vm.ContentSizeNumberFormat = BuildingDesign.Helper.GetLengthNumberFormat();

			var answer = vm.SelectFile();
			if (answer == true)
			{
				bool? Ok = NavigationService.Current.NavigateTo(vm);
				if ((Ok == true) && (vm.SceneNode != null))
				{
					// The semantic change and the node insertion share one transaction, so a
					// single undo removes the imported drawing.
					using (Model.ActionStack.BeginTransaction(Resources.PdfImport))
					{
						// The drawing is treated as the DXF drawings are.
						vm.SceneNode.SetSemantic("Dxf");
						AddDxfNode(vm.SceneNode);
					}
				}
			}
			// Reached on every path, including either cancellation, so the dialog view model is
			// cleared whether or not anything was imported.
			vm.Clear();
		}
		#endregion

		#region class ConvertToRoomObjectAction
		/// <summary>
		/// Carries no state of its own, so Undo and Redo do identical work: refresh the node's
		/// parent in the tree and queue the node's view for recreation. Equals returns false for
		/// every other action, including another instance of this type, and Serialize writes
		/// nothing.
		/// </summary>
		public class ConvertToRoomObjectAction : IAction, ISerializable 
		{
			#region Constructors
			public ConvertToRoomObjectAction(ProjectViewModel projectViewModel, ISceneNode<Vector3> sceneNode)
			{
				//
				// Getting the function parameters
				//
				ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
				ValidationHelper.ValidateNonNullArgument(sceneNode, nameof(sceneNode));

				_projectViewModel = projectViewModel;
				_sceneNode = sceneNode;
			}
			#endregion

			#region Properties
			public string Name => "ConvertToRoomObjectAction";
			#endregion

			#region IAction heap
			public bool Equals(IAction otherAction) { return false; }
			#endregion

			#region IAction functions
			public bool Redo()
			{
				// The parent is read when the action runs, not when it was created, so the tree
				// refreshes wherever the node currently sits.
				var parentNode = _sceneNode.Parent;
				_projectViewModel.TreeViewModel.RefreshChildren(parentNode);

				EnqueViewRecreation();

				return true;
			}

			public bool Undo()
			{
				var parentNode = _sceneNode.Parent;
				_projectViewModel.TreeViewModel.RefreshChildren(parentNode);
				
				EnqueViewRecreation();
			
				return true;
			}
			#endregion

			#region ISerializable functions
			public void Serialize(ISerializationData data) { }
			#endregion

			#region Functions
			/// <summary>
			/// Does nothing when there is no current render window; only that window's viewer is
			/// asked to recreate the node's view.
			/// </summary>
			private void EnqueViewRecreation()
			{
				var sceneViewer = _projectViewModel.SceneEditor.CurrentRenderWindow?.SceneViewer;

				if (sceneViewer is null)
					return;

				sceneViewer.EnqueViewRecreation(_sceneNode);
			}
			#endregion

			#region Fields
			private ProjectViewModel _projectViewModel;
			private ISceneNode<Vector3> _sceneNode;
			#endregion
		}
		#endregion

		#region class ProjectSceneEditor
		public class ProjectSceneEditor : LorsaRa.Modelling.Scene.D3.SceneEditorHost
		{
			#region Events
			public event EventHandler OverlayUpdated;
			#endregion

			#region Constructors
			public ProjectSceneEditor(ProjectViewModel projectViewModel)
			{
				//
				// Getting the function parameters
				//
				ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));

				_projectViewModel = projectViewModel;

				// The render window is added before the scene and axis node are set up;
				// DoAddRenderWindow relies on _projectViewModel and hands the window the visibility
				// predicate, so both fields must be assigned first.
				_visibleNodePredicate = node => Helper.Semantic(node) != "EvaluatedPoint";

				AddRenderWindow(CreateRenderWindow());

				// The axis node is created here and kept on the view model's field as well as
				// added under the scene root.
				Scene = Helper.Scene(_projectViewModel.Model);
				_projectViewModel._axisNode = _projectViewModel.CreateAxisNode();
				SceneManager.Root.Children.Add(_projectViewModel._axisNode);

				// Returns true in two cases: a generated child under a parent that is not
				// generated, and any child of a LuminaireGroup. A generated child under a
				// generated parent falls through to false.
				SceneManager.NodeTranversalUseParentPredicate = (child, parent) =>
				{
					// They are generated records, so we prefer not to show them in treeview
					if (LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(child) && !LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(parent)) return true;

					// Luminaire can be showed even if they are in LuminaireGroup, because  there is no LuminaireGroup in tree view
					if (Helper.Semantic(parent) == "LuminaireGroup") return true;
					return false;
				};

				// A node is rejected when FindSemanticParent finds a Luminaire or LuminairePole
				// ancestor other than the node itself. A luminaire itself passes, but its
				// descendants do not.
				SceneManager.NodeTranversalStartPredicate = node =>
				{
					// It (should) prevent(s) Generate Tubes from showing child Luminaires in the tree view
					ISceneNode<Vector3>? ancestor = Helper.FindSemanticParent(node, "Luminaire", "LuminairePole");

					if (ancestor is not null && ancestor != node) return false;

					return true;
				};
			}
			#endregion

			#region Properties
			public ProjectViewModel ProjectViewModel => _projectViewModel;

			public Vector3 CursorPositionInCurrentRoomOrArea
			{
				get { return _cursorPositionInCurrentRoomOrArea;}
				// The inequality test is passed as the change flag, so assigning the current value
				// causes no notification.
				set { SetValue(nameof(CursorPositionInCurrentRoomOrArea), _cursorPositionInCurrentRoomOrArea != value, value, ref _cursorPositionInCurrentRoomOrArea); }
			}
			#endregion

			#region Functions
			/// <summary>
			/// Only marks work for later: the flag is consumed in OnBeforeRendering, so several
			/// calls before the next frame cause one dimension redeploy.
			/// </summary>
			public void UpdateOverlay()
			{
				_updateDimensionsBeforeRendering = true;
				foreach (RenderWindow<Vector3> w in RenderWindows)
				{
					w.Host.NeedsRedraw = true;
				}
			}

			public DimensionsHelper? DimensionHelper => _dimensionsHelper;

			public Predicate<ISceneNode<Vector3>> VisibleNodePredicate
			{
				get => _visibleNodePredicate;
				// Pushes the predicate to the current window only; windows added later receive it
				// in DoAddRenderWindow.
				set
				{
					RenderWindow<Vector3>? window = CurrentRenderWindow;
					
					if (window is not null)
						window.SceneViewer.VisibleNodePredicate = value;
					
					_visibleNodePredicate = value;
				}
			}

			public void ClearProjectEditor()
			{
				_projectViewModel = null!;
				Scene = null!;
			}
			
			/// <summary>
			/// Also called directly, outside the render hook; the null check on the view model lets
			/// it run after ClearProjectEditor.
			/// </summary>
			public void DoUpdateOverlay()
			{
				_dimensionsHelper?.DeployDimensions();
				OverlayUpdated?.Invoke(this, EventArgs.Empty);
				if (_projectViewModel is not null)
					_projectViewModel.WillUpdateOverlay = false;
			}
			#endregion

			#region Overrides
			/// <summary>
			/// Every added window replaces the dimensions helper, so the helper follows the most
			/// recently added window. The listener is registered with an empty property name, which
			/// PropertyChangedEventManager treats as all properties.
			/// </summary>
			protected override void DoAddRenderWindow(RenderWindow<Vector3> renderWindow)
			{
				base.DoAddRenderWindow(renderWindow);

				renderWindow.Host.BeforeRendering += OnBeforeRendering;
				renderWindow.SceneViewer.VisibleNodePredicate = VisibleNodePredicate;

				PropertyChangedEventManager.AddListener(renderWindow.SceneViewer, _projectViewModel, string.Empty);

				_dimensionsHelper = new(renderWindow);

				_projectViewModel.ResetTrackball(renderWindow.SceneViewer);
				_projectViewModel.PlaceAxisNode(null, renderWindow.SceneViewer.Camera);
				_projectViewModel.EnsureRenderingOffset();
			}

			/// <summary>
			/// Undoes each hookup made in DoAddRenderWindow for this window and drops the
			/// dimensions helper.
			/// </summary>
			protected override void DoRemoveRenderWindow(RenderWindow<Vector3> renderWindow)
			{
				base.DoRemoveRenderWindow(renderWindow);

				renderWindow.Host.BeforeRendering -= OnBeforeRendering;
				renderWindow.SceneViewer.VisibleNodePredicate = null!;

				PropertyChangedEventManager.RemoveListener(renderWindow.SceneViewer, _projectViewModel, string.Empty);

				_dimensionsHelper = null;
			}
			#endregion

			#region Events handler
			/// <summary>
			/// Order matters: pending dimensions are redeployed first, then animations advance,
			/// then camera depth and snap step are updated for this frame.
			/// </summary>
			private void OnBeforeRendering(object? sender, EventArgs e)
			{
				if (_updateDimensionsBeforeRendering)
				{
					// Existing dimensions are removed before redeploying, so a refresh does not
					// stack new dimensions on old ones.
					DimensionHelper?.RemoveDimensions();
					DoUpdateOverlay();
					_updateDimensionsBeforeRendering = false;
				}

				//// Update all animations
				bool hadAnimations = _projectViewModel.AnimationManager.HasAnimations();
				_projectViewModel.AnimationManager.Update();

				if (_projectViewModel.AnimationManager.HasAnimations())
				{
					foreach (RenderWindow<Vector3> w in RenderWindows)
					{
						w.Host.NeedsRedraw = true;
					}
				}
				else if (hadAnimations)
				{
					UpdateOverlay();
				}

				_projectViewModel.ZoomCameraDepth();
				_projectViewModel.UpdateWorkingPlaneSnapStep();
			}
			#endregion

			#region Fields
			private bool _updateDimensionsBeforeRendering;
			private ProjectViewModel _projectViewModel;
			private DimensionsHelper? _dimensionsHelper;
			private Vector3 _cursorPositionInCurrentRoomOrArea;
			private Predicate<ISceneNode<Vector3>> _visibleNodePredicate;
			#endregion
		}
		#endregion

		#region class OpeningRegenerationContext
		/// <summary>
		/// Collects the nodes needed to regenerate openings, either for one room or for a whole
		/// building; the mode is fixed at construction.
		/// </summary>
		public class OpeningRegenerationContext
		{
			public OpeningRegenerationContext(bool regenerateOnlyRoomWalls)
			{
				BuildingGeometries = new HashSet<IGeometryNode>();
				OpeningNodes = new HashSet<ISceneNode<Vector3>>();
				WallNodes = new HashSet<ISceneNode<Vector3>>();
				Openings = new List<IGeometryNode>();
				FakeOpenings = new List<IGeometryNode>();
				AddedParts = new List<Vector3[]>();
				RegenerateOnlyRoomWalls = regenerateOnlyRoomWalls;
			}

			public HashSet<IGeometryNode> BuildingGeometries { get; }
			public HashSet<ISceneNode<Vector3>> OpeningNodes { get; }
			public HashSet<ISceneNode<Vector3>> WallNodes { get; }
			public List<IGeometryNode> Openings { get; }
			public List<IGeometryNode> FakeOpenings { get; }
			public List<Vector3[]> AddedParts { get; }
			public bool RegenerateOnlyRoomWalls { get; private set; }

			public void Clear()
			{
				BuildingGeometries.Clear();
				OpeningNodes.Clear();
				Openings.Clear();
				FakeOpenings.Clear();
				AddedParts.Clear();
				WallNodes.Clear();
			}

			/// <summary>
			/// Clears everything first, so a reused context holds only the latest result. Walls,
			/// floors and ceilings all go into WallNodes. FakeOpenings and AddedParts are left
			/// empty here.
			/// </summary>
			public void Fill(ISceneNode<Vector3>? room, ISceneNode<Vector3>? building)
			{
				Clear();

				if (RegenerateOnlyRoomWalls)
				{
					// Only the argument for the current mode is checked; the other may be null.
					ValidationHelper.ValidateNonNullArgument(room, nameof(room));

					room.FindSemanticPath("Opening", OpeningNodes, true);
					room.FindSemanticPath("Wall", WallNodes, true);
					room.FindSemanticPath("Floor", WallNodes, true);
					room.FindSemanticPath("Ceiling", WallNodes, true);
				}
				else
				{
					ValidationHelper.ValidateNonNullArgument(building, nameof(building));

					// Building geometries are gathered only in building mode; in room mode the set
					// stays empty.
					building.FindSemanticPath("BuildingGeometry", null, BuildingGeometries, true, true);
					building.FindSemanticPath("Opening", OpeningNodes, true);
					building.FindSemanticPath("Wall", WallNodes, true);
					building.FindSemanticPath("Floor", WallNodes, true);
					building.FindSemanticPath("Ceiling", WallNodes, true);
				}

				// Each opening node is expanded to itself and all its descendants, and only
				// enabled nodes that are geometry nodes are kept.
				foreach (ISceneNode<Vector3> openingNode in OpeningNodes.SelectMany(n => n.ThisAndAllChildren()))
				{
					if (openingNode.IsEnabledInStructure && openingNode is IGeometryNode)
					{
						Openings.Add(openingNode as IGeometryNode);
					}
				}
			}
		}
		#endregion

		#region class CopyPasteData
		/// <summary>
		/// Properties are declared nullable, but the constructor rejects a null for any of the
		/// three nodes.
		/// </summary>
		public class CopyPasteData
		{
			public CopyPasteData(ISceneNode<Vector3> targetNode, ISceneNode<Vector3> copiedNode, ISceneNode<Vector3> pastedNode)
			{
				//
				// Getting the function parameters
				//
				ValidationHelper.ValidateNonNullArgument(targetNode, nameof(targetNode));
				ValidationHelper.ValidateNonNullArgument(copiedNode, nameof(copiedNode));
				ValidationHelper.ValidateNonNullArgument(pastedNode, nameof(pastedNode));

				TargetNode = targetNode;
				CopiedNode = copiedNode;
				PastedNode = pastedNode;
			}

			public ISceneNode<Vector3>? TargetNode { get; }
			public ISceneNode<Vector3>? CopiedNode { get; }
			public ISceneNode<Vector3>? PastedNode { get; }
		}
		#endregion

		#region class GeneratingDimensionsEventArgs
		/// <summary>
		/// The two dimension lists are held by reference, so entries that handlers add are seen by
		/// whoever raised the event.
		/// </summary>
		public class GeneratingDimensionsEventArgs : EventArgs
		{
			public GeneratingDimensionsEventArgs(ISceneNode<Vector3> sceneNode, MatrixD3 cameraView,
				HashSet<ISceneNode<Vector3>> nodes,
				List<IDimensionData<Vector3>> dimension1Data, List<IDimensionData<Vector3>> dimension2Data)
			{
				Dimension1Data = dimension1Data;
				Dimension2Data = dimension2Data;
				SelectedNode = sceneNode;
				CameraView = cameraView;
				Nodes = nodes;
			}

			public List<IDimensionData<Vector3>> Dimension1Data { get; }
			public List<IDimensionData<Vector3>> Dimension2Data { get; }
			public ISceneNode<Vector3> SelectedNode { get; }
			public MatrixD3 CameraView { get; }
			public HashSet<ISceneNode<Vector3>> Nodes { get; }
		}
		#endregion
	}
}
