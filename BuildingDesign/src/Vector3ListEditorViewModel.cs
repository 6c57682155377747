/*
 * Edits a list of 3D points shown as list items and ties them to a scene node. New points go
 * through the project's "AddPoint" command when it can run. Otherwise they are added by the base
 * list editor. Points picked in the CAD application replace the whole list: they are sanitized,
 * mapped into the node's local frame and oriented to match the extruded base. The node is then
 * moved by an offset taken from the points. Hovering an item puts a temporary marker node into the
 * scene root at that point, while UpdateHighlightedItems goes the other way and marks the item
 * matching a highlighted manipulation node.
 */
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using PathItem = LorsaRa.UI.WPF.ListEditorViewModel.Item;
using BuildingDesign.Project;
using BuildingDesign.CAD;
using System.Threading.Tasks;
using BuildingDesign.Area;
using LorsaRa.Common.Collections;
using BuildingDesign.Room;
using LorsaRa.Common.Properties;
using System.Windows.Controls;
using LorsaRa.UI.WPF;
using System.Windows;

namespace BuildingDesign
{
	public class Vector3ListEditorViewModel : ListEditorViewModel<Vector3>
	{
		private bool _showJustEditButton;
		/// <summary>
		/// Temporary marker added to the scene root while the mouse is over a point item; null
		/// while no marker is shown.
		/// </summary>
		private ISceneNode<Vector3> _highlightedNode;
		private ISceneNode<Vector3> _sceneNode;
		/// <summary>
		/// Passed unchanged to the project's AddPoint command in OnAdd, in place of the command
		/// parameter.
		/// </summary>
		private object _addPointParameter;

		public Vector3ListEditorViewModel() : this(null)
		{
		}

		public Vector3ListEditorViewModel(object addPointParameter)
		{
			_addPointParameter = addPointParameter;
			NavigationConfiguration.NavigationType = NavigationType.Manual;
		}

		public bool ShowJustEditButton
		{
			get => _showJustEditButton;
			// SetValue only stores the value and notifies when the new value differs from the
			// current one.
			set => SetValue(nameof(ShowJustEditButton), _showJustEditButton != value, value, ref _showJustEditButton);
		}

		public ISceneNode<Vector3> SceneNode
		{
			get => _sceneNode;
			set => SetValue(nameof(SceneNode), _sceneNode!= value, value, ref _sceneNode);
		}

		public override void Clear()
		{
			RemoveHighlightedNode();
			base.Clear();
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Remove(CADPointsEditor.GetPointsFromCADCommand.Name);
			Commands.Add(OnGetPointsFromCAD, null, CADPointsEditor.GetPointsFromCADCommand.Name, CADPointsEditor.GetPointsFromCADCommand.Text);
			Commands.Add(OnEdit, null, "Edit", LorsaRa.Common.Properties.Resources.Edit, null);
			Commands.Add<MouseEventArgs>(OnMouseEnter, null, "MouseEnter", "MouseEnter", null);
			Commands.Add<MouseEventArgs>(OnMouseLeave, null, "MouseLeave", "MouseLeave", null);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == nameof(Model))
			{
				// Lists with more than seven points start collapsed to just the Edit button; for
				// example, 8 points set it true and 7 set it false.
				if (Model != null && Model.Count > 7)
				{
					ShowJustEditButton = true;
				}
				else
				{
					ShowJustEditButton = false;
				}
			}
		}

		protected override bool OnCanAdd(object parameter)
		{
			return base.OnCanAdd(parameter);
		}

		/// <summary>
		/// Prefers the project's AddPoint command; the base add runs only when no project is set or
		/// that command cannot execute.
		/// </summary>
		protected override void OnAdd(object parameter)
		{
			var projectViewModel = ProjectViewModel;
			if (projectViewModel != null && projectViewModel.CanExecuteCommand("AddPoint", _addPointParameter))
			{
				projectViewModel.ExecuteCommand("AddPoint", _addPointParameter);
				return;
			}
			base.OnAdd(parameter);
		}

		public ProjectViewModel ProjectViewModel { get; set; }

		/// <summary>
		/// Attaches to CAD and focuses it while the user picks points; both scopes are disposed
		/// before the list is replaced. Returns without changes when attaching fails or no points
		/// come back.
		/// </summary>
		private async Task OnGetPointsFromCAD()
		{
			if (!CADProvider.Instance.TryAttach(out var state))
			{
				return;
			}
			Vector3[] points = null;
			using (state)
			{
				using (CADProvider.Instance.ActiveInterop.FocusCad())
				{
					points = await CADProvider.Instance.ActiveInterop.GetPointsAsync();
				}
			}
			if(points != null)
			{
				SetPoints(points.ToList());
			}
		}

		private void SetPoints(List<Vector3> points)
		{
			// A null or empty pick, or a missing list, leaves everything as it was.
			if (points.IsNullOrEmpty() || Model == null)
			{
				return;
			}
			BuildingDesign.Project.Helper.SanitizePolygon(points);
			var sceneNode = SceneNode;
			if (sceneNode != null)
			{
				if (sceneNode.InverseGlobalTransformation != null)
				{
					// Picked points are in global coordinates; the inverse global transform maps
					// them into the node's local frame within the same list.
					sceneNode.InverseGlobalTransformation.TransformPoints(points);
				}
				
				// Winding only matters for three or more points. A Room uses its geometry
				// directly; any other node qualifies only when its geometry is an
				// ExtrudedGeometryVector.
				if(points.Count > 2)
				{
					ExtrudedGeometryVector extrudedGeometry = null;
					if(sceneNode is Room.Room r)
					{
						extrudedGeometry = r.Geometry;
					}
				    else 
					{
						extrudedGeometry = (sceneNode as LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode)?.Geometry as ExtrudedGeometryVector;
					}
					if(extrudedGeometry != null)
					{
						var baseNormal = extrudedGeometry.Base.PlaneNormal;
						var polyNormal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(points);
						var dotP = baseNormal.DotProduct(polyNormal);
						// A non-positive dot product means the polygon's Newell normal points away
						// from, or lies across, the base plane normal, so the order is reversed.
						// For example, a base normal of (0,1,0) and a polygon normal of (0,-1,0)
						// give -1.
						if (dotP <= 0)
						{
							points.Reverse();
						}
					}
				}


				// Runs after any reversal, so the offset is taken from the final point order; the
				// node is moved by it before the points are stored.
				var offset = Helper.FindOffsetAndMinimizeValues(points);
				sceneNode.Transform(MatrixD3.Translation(offset));
 
			}
			if (Model is NotifyChangeList<Vector3> observableVector3List)
			{
				// Clear and AddRange raise no per-item notifications here; a single reset is
				// raised after the suppression scope ends, so listeners refresh once.
				using (observableVector3List.SuppressChangeNotifications())
				{
					observableVector3List.Clear();
					observableVector3List.AddRange(points);
				}
				observableVector3List.OnItemsReset();
			}
			else
			{
				// Plain lists get an ordinary clear and add, with whatever notifications they
				// raise.
				Model.Clear();
				Model.Add(points);
			}
		}

		private void OnEdit()
		{
			ShowJustEditButton = false;
		}

		private void OnMouseEnter(MouseEventArgs e)
		{
			// The element under the mouse, or its nearest ContentPresenter ancestor, must carry a
			// list item holding a Vector3; anything else is ignored.
			var s = e.OriginalSource as DependencyObject;
			var contentPresenter = s as ContentPresenter ?? LorsaRa.UI.WPF.Helper.FindParent<ContentPresenter>(s);
			if (contentPresenter == null || !(contentPresenter.DataContext is PathItem))
			{
				return;
			}
			var dataItem = contentPresenter.DataContext as PathItem;
			if (!(dataItem.Data is Vector3))
			{
				return;
			}
			var point = (Vector3)dataItem.Data;
			// The marker is created once and reused on later hovers. It is only created when a
			// ProjectViewModel is set, because it goes into that project's scene root.
			if (_highlightedNode == null && ProjectViewModel is ProjectViewModel evm)
			{
				var material = BuildingDesign.Project.Helper.CreateHighlightedManipulationNodeMaterial();
				_highlightedNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new LorsaRa.Math.LinearAlgebra.Geometry.D3.Point(), material);
				evm.SceneEditor.SceneManager.Root.Children.Add(_highlightedNode);
			}
			var sceneNode = SceneNode;
			// Item values are local to SceneNode, so the copy is mapped to world space before the
			// marker is placed.
			if(sceneNode != null) sceneNode.GlobalTransformation?.TransformPoint(ref point);
			if (_highlightedNode != null)
			{
				_highlightedNode.Transformation = MatrixD3.Translation(point);
			}
		}

		private void OnMouseLeave(MouseEventArgs e)
		{
			RemoveHighlightedNode();
		}

		private void RemoveHighlightedNode()
		{
			// When no project is available the field stays set, so a later call can still remove
			// the marker.
			if (_highlightedNode == null)
			{
				return;
			}
			var projectViewModel = ProjectViewModel;
			if (projectViewModel == null)
			{
				return;
			}
			projectViewModel.SceneEditor.SceneManager.Root.Children.Remove(_highlightedNode);
			_highlightedNode = null;
		}

		/// <summary>
		/// Syncs list highlighting from the scene: only a single highlighted factory manipulation
		/// node selects items; any other set clears all highlights.
		/// </summary>
		public void UpdateHighlightedItems(IList<ISceneNode<Vector3>> highlightedNodes)
		{
			var items = ItemCollectionValue.OfType<PathItem>();
			if (highlightedNodes.Count == 1 && highlightedNodes[0].IsFactoryManipulationNode())
			{
				// The manipulation node's origin is taken to world space, then back into
				// SceneNode's local space, so it can be compared with the stored values.
				var point = Vector3.Zero;
				highlightedNodes[0].GlobalTransformation?.TransformPoint(ref point);
				SceneNode?.GlobalTransformation?.Inverse?.TransformPoint(ref point);

				if(SceneNode is LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode sceneNodeGeometryNode && sceneNodeGeometryNode.Geometry is HeightMap heightMap)
				{
					// For HeightMap geometry the second coordinate is lowered by the map's height;
					// for example, a height of 3 turns 5 into 2.
					var heightTranslation = MatrixD3.Translation(0, -heightMap.Height, 0);
					heightTranslation.TransformPoint(ref point);
				}

				var viewHost = (this as IViewModel).FindViewHost();

				foreach (var item in items)
				{
					// Matches within a squared distance of 1e-6, about 0.001 units, so rounding
					// from the transform round trip still matches.
					if(((Vector3)item.Data).DistanceSquared(point) < 1e-6)
					{
						// Focus moves to the item's TextBox only when the item becomes
						// highlighted, not on repeated updates for an item already highlighted.
						if(!item.IsHighlighted)
						{
							item.IsHighlighted = true;
							var valueControl = viewHost?.FindChild(d => (d as ValueControl)?.DataContext == item) as ValueControl;
							valueControl?.FocusChild<TextBox>();
						}
					}
					else
					{
						item.IsHighlighted = false;
					}
				}
			}
			else
			{
				foreach(var item in items)
				{
					item.IsHighlighted = false;
				}
			}
		}
	}
}
