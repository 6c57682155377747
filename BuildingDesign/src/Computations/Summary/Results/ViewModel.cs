/*
 * Turns the enabled evaluated points groups of a project scene into rows of a computation results
 * table, and offers commands to recompute, compute missing results, export the table and view a
 * row's node. GetRegenerationData captures the project and the ShowOnlyInvalidItems flag,
 * DoRegenerate builds the items and the column properties from them, and ProcessRegenerationResult
 * publishes both into Model and ItemsProperties and updates the header and selection. Toggling
 * ShowOnlyInvalidItems starts another regeneration through DoOnPropertyChanged. The Excel and CAD
 * exports both read the published Model and ItemsProperties through GetFilteredItems, grouped by
 * each item's Group.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Tuple = System.Tuple;

namespace BuildingDesign.Computations.Summary.Results
{
	public class ViewModel : PageViewModelBase<IList<Item>>
	{
		/// <summary>
		/// Builds one command name per computation method. MethodComputationCommands selects those
		/// commands by this text, and OnComputeMethod strips it off its string argument to get the
		/// method id back.
		/// </summary>
		public const string ComputationMethodPrefix = "ComputeMethod_";

		private bool _showOnlyInvalidItems;
		private ObservableCollection<IProperty> _itemsProperties;
		private Item _selectedItem;

		public ViewModel()
		{
			_itemsProperties = new ObservableCollection<IProperty>();
			Header = Properties.Resources.Computation;
			// Defaults to reopening this page when a computation finishes. Only ComputeNodes reads
			// it; OnRecomputeAll always passes true.
			OpenAgainAfterComputationIsDone = true;
		}

		public ObservableCollection<IProperty> ItemsProperties
		{
			get { return _itemsProperties; }
		}
		public bool ShowOnlyInvalidItems
		{
			get { return _showOnlyInvalidItems; }
			// Setting a different value raises the property change, and DoOnPropertyChanged then
			// regenerates the list with the new filter.
			set { SetValue(nameof(ShowOnlyInvalidItems), _showOnlyInvalidItems != value, value, ref _showOnlyInvalidItems, true); }
		}
		public IEnumerable<ICommand> ExportCommands
		{
			// Matches the ExportToCAD and ExportToExcel commands added in InitCommands.
			get { return Commands.Where(c => c.Name.Contains("Export")); }
		}
		public IEnumerable<ICommand> MethodComputationCommands
		{
			get { return Commands.Where(c => c.Name.Contains(ComputationMethodPrefix)); }
		}
		public bool OpenAgainAfterComputationIsDone { get; set; }
		public Item SelectedItem
		{
			get { return _selectedItem; }
			set { SetValue(nameof(SelectedItem), !ReferenceEquals(_selectedItem, value), value, ref _selectedItem, true); }
		}

		/// <summary>
		/// Writes one header cell per property along the given row, moving one column to the right
		/// each time. The first cell gets style 1 and every later cell gets style 3; for example,
		/// properties Name, Context, E starting at A give A style 1 and B and C style 3.
		/// </summary>
		public static void AddHeaders(Worksheet workSheet, IEnumerable<IProperty> properties, uint rowIndex, string columnName)
		{
			uint styleIndex = 1u; // Bold font

			foreach (IProperty property in properties)
			{
				Cell cell = OpenDocumentHelper.GetCell(workSheet, rowIndex, columnName);
				OpenDocumentHelper.SetValue(cell, property.NameWithQualityFromMetadata());
				cell.StyleIndex = styleIndex;
				styleIndex = 3u; // Bold font and grey background

				columnName = OpenDocumentHelper.NextColumnName(columnName);
			}
		}

		#region Overrides

		protected override void InitCommands()
		{
			base.InitCommands();

			Commands.Add(OnRecomputeAll, OnCanRecomputeAll, "RecomputeAll", Properties.Resources.RecomputeAll);
			Commands.Add(OnComputeNodesWithoutComputation, OnCanComputeNodesWithoutComputation, "ComputeNodesWithoutComputation", Properties.Resources.ComputeNodesWithoutComputation);
			Commands.Add(OnExportToCAD, OnCanExportToCAD, "ExportToCAD", Properties.Resources.ExportToCAD);
			Commands.Add(OnExportToExcel, OnCanExportToExcel, "ExportToExcel", Properties.Resources.ExportToExcel);
			Commands.Add(OnRowRowDoubleClicked, null, "RowDoubleClicked", "RowDoubleClicked");
			Commands.AddViewCommand<ISceneNode<Vector3>>(OnView, OnCanView);

			// When the project view model or its calculator is missing, no per-method commands are
			// added. Each command is named prefix plus method Id and labelled with the method
			// Name.
			IComputationMethod[] methods = ProjectViewModel?.LightCalculator?.ComputationMethods;
			if (methods != null)
			{
				foreach (IComputationMethod method in methods)
				{
					Commands.Add<string>(OnComputeMethod, OnCanComputeMethod, ComputationMethodPrefix + method.Id, method.Name);
				}
			}
		}

		protected override object DoRegenerate(object inputData)
		{
			// The input is the tuple from GetRegenerationData. Item1 is null when there is no
			// project view model, and the null return is then ignored by
			// ProcessRegenerationResult.
			Tuple<BuildingDesign.Project.Project, bool> input = inputData as Tuple<BuildingDesign.Project.Project, bool>;
			BuildingDesign.Project.Project project = input.Item1;
			if (TypeHelper.IsNull(project))
			{
				return null;
			}

			ISceneNode<Vector3> model = BuildingDesign.Project.Helper.Scene(project);

			// True when any Area node has its obsolete-computation flag set;
			// ProcessRegenerationResult turns this into the red header.
			bool modelWasModified = BuildingDesign.Project.Helper.FindSemanticPath(model, "Area", true)
				.Any(n => n.Value<bool>(Helper.ComputationIsObsoleteProperty));

			var pointsGroups = BuildingDesign.Project.Helper.FindSemanticPath(model, "EvaluatedPointsGroup", false);

			var items = new List<Item>();
			var properties = new List<IProperty>();

			// The Name column always comes first. The Context column is added only when the
			// project has more than one computation mode. Value providers may append further
			// columns while the items are built below.
			properties.Add(Summary.Item.NameProperty);

			NotifyChangeListWithCurrent<Mode> notModesList = Helper.ComputationModes(project);
			if (notModesList != null && notModesList.Count > 1)
			{
				properties.Add(Summary.Item.ContextProperty);
			}

			foreach (ISceneNode<Vector3> node in pointsGroups)
			{
				AddItemsFromEvaluatedPointsGroup(items, properties, node);
			}

			// Filtering to invalid items walks backwards so that RemoveAt does not shift rows
			// still to be visited. A row is dropped when none of its ItemValue or
			// ItemValueWithLimit values is invalid. The first invalid value stops the scan and
			// keeps the row, and values of other types leave the verdict unchanged.
			if (input.Item2)
			{
				for (int index = items.Count - 1; index >= 0; index--)
				{
					bool valid = true;

					foreach (IProperty property in properties)
					{
						object value = property[items[index]];
						if (value is ItemValue)
						{
							valid = (value as ItemValue).IsValid;
						}
						else if (value is ItemValueWithLimit)
						{
							valid = (value as ItemValueWithLimit).IsValid;
						}

						if (!valid)
						{
							break;
						}
					}

					if (valid)
					{
						items.RemoveAt(index);
					}
				}
			}

			// Update groups
			UpdateGroups(items);

			// All were removed on filtering so set to null to indicate empty list.
			if (items.Count == 0)
			{
				items = null;
			}

			// The tuple shape must match the cast in ProcessRegenerationResult, or the result is
			// silently ignored.
			return Tuple.Create(items, properties, modelWasModified);
		}
		protected override object GetRegenerationData()
		{
			// Snapshot of the inputs for DoRegenerate, which reads the filter flag from here and
			// not from the live property.
			return Tuple.Create(ProjectViewModel?.Model, ShowOnlyInvalidItems);
		}
		protected override void ProcessRegenerationResult(object result)
		{
			// A result that is not this tuple, such as the null returned when there is no project,
			// leaves the page unchanged.
			Tuple<List<Item>, List<IProperty>, bool> tuple = result as Tuple<List<Item>, List<IProperty>, bool>;
			if (tuple != null)
			{
				Model = tuple.Item1;

				// The same collection instance is refilled in place, so code holding
				// ItemsProperties sees the new columns.
				_itemsProperties.Clear();
				_itemsProperties.Add(tuple.Item2);

				if (tuple.Item3)
				{
					// Obsolete results get a translucent red header (alpha 0.75, sRGB 244, 67, 54)
					// and a suffix on the title. Otherwise the plain title comes back and the
					// colour is cleared.
					HeaderBackgroundColor = new AColor(0.75, new ColorSRGB(244, 67, 54));
					Header = $"{Properties.Resources.Computation} - {Properties.Resources.ObsoleteResults}";
				}
				else
				{
					HeaderBackgroundColor = null;
					Header = Properties.Resources.Computation;
				}

				if ((Model != null) && (ProjectViewModel != null))
				{
					// If an evaluated points group is selected in the project, the row for that
					// group is selected. Otherwise the first row whose parent node is the current
					// room or area is selected. Either lookup yields null when nothing matches.
					if (ProjectViewModel.SelectedItem is IEvaluatedPointsGroup)
					{
						SelectedItem = Model.FirstOrDefault(i => ReferenceEquals(i.SceneNode, ProjectViewModel.SelectedItem));
					}
					else
					{
						SelectedItem = Model.FirstOrDefault(i => ReferenceEquals(i.ParentNode, ProjectViewModel.CurrentRoomOrArea));
					}
				}
				else
				{
					SelectedItem = null;
				}
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);

			if (propertyName == nameof(ShowOnlyInvalidItems))
			{
				RegenerateAsync();
			}
		}

		#endregion

		#region Commands Handlers

		private bool OnCanExportToExcel()
		{
			return !Model.IsNullOrEmpty();
		}
		private void OnExportToExcel()
		{
			// The suggested file name is the project name. A cancelled dialog gives a null result
			// or an empty path, and the export stops.
			SaveDialogResult saveDialogResult = NavigationService.Current.ShowSaveDialog(new SaveDialogData(null, "Excel (*.xlsx)|*.xlsx", ProjectViewModel.Model.Name.CurrentOrDefault()));
			if (string.IsNullOrEmpty(saveDialogResult?.Path))
			{
				return;
			}

			try
			{
				// The document is disposed at the end of the using block, before Open, so the file
				// is complete when it is opened.
				using (SpreadsheetDocument spreadsheetDocument = OpenDocumentHelper.CreateDocument(saveDialogResult.Path, Header, out WorkbookPart workbookPart, out Worksheet worksheet))
				{
					// Uses the same condition filtering and grouping as the CAD export.
					IGrouping<ItemGroup, Item>[] groupedItems = GetFilteredItems().GroupBy(i => i.Group).ToArray();
					ExportToExcel(workbookPart, worksheet, groupedItems, _itemsProperties);
				}
				OpenDocumentHelper.Open(saveDialogResult.Path);
			}
			catch (Exception ex)
			{
				// Any failure while writing or opening the file is logged and reported with a
				// message box; nothing is rethrown.
				ApplicationLog.Instance.AddException(ex);
				NavigationService.Current.ShowMessageBox(Properties.Resources.ExportFailed, ApplicationInfo.Instance.Name, BradazaMessageBoxButton.Ok, BradazaMessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The order matters: AddItemsFromEvaluatedPointsGroup takes the first semantic parent
		/// found, so a Room wins over the Apartment or Building that contains it.
		/// </summary>
		private static readonly string[] _groupNodeSemantics = { "Room", "Apartment", "Building", "Road", "Junction", "Area" };
		private bool OnCanRecomputeAll()
		{
			if (ProjectViewModel?.Model == null)
			{
				return false;
			}
			if (ProjectViewModel.ComputationViewModel != null)
			{
				return false;
			}
			if (Model.IsNullOrEmpty())
			{
				return false;
			}
			// Besides a loaded project, no open computation page and a non-empty list, no
			// computation may be running on any open project.
			return !AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.IsComputationRunningOnAnyProject();
		}
		private void OnRecomputeAll()
		{
			// Get scene nodes from node
			ISceneNode<Vector3>[] nodes = Model.Select(i => i.ParentNode).Distinct().ToArray();
			// Find area for these nodes
			ISceneNode<Vector3>[] nodesToComputations = nodes.Select(r => BuildingDesign.Project.Helper.FindSemanticParent(r, "Area")).Distinct().ToArray();

			using (ProjectViewModel.Model.ActionStack.Suppress())
			{
				// Suppress all computation results on every point
				foreach (ISceneNode<Vector3> noCR in nodesToComputations)
				{
					// Results are cleared on the Area ancestors first and then on the item parent
					// nodes, and the computation is prepared only for the parent nodes.
					ProjectViewModel.LightCalculator.ClearComputedValues(noCR);
				}

				// Suppress all computation results on evaluated points
				foreach (ISceneNode<Vector3> node in nodes)
				{
					ProjectViewModel.LightCalculator.ClearComputedValues(node);
				}

				Vector3 computationOffset = ProjectViewModel.GetComputationOffset();

				// Prepare computation strategy
				LorsaRa.Common.Computations.MultiComputation computationStrategy = ProjectViewModel.LightCalculator.PrepareComputation(nodes, computationOffset);
				// When PrepareComputation returns null nothing else happens, and this page stays
				// open.
				if (!TypeHelper.IsNull(computationStrategy))
				{
					// Read into a local before Close runs, so the progress page does not read the
					// property after this page has closed.
					ProjectViewModel projectViewModel = ProjectViewModel;

					// Closes it and go to regenerate page in ProjectsViewModel
					ExecuteCommand("Close");
					// Recompute always asks to reopen this page, unlike ComputeNodes, which
					// honours OpenAgainAfterComputationIsDone.
					NavigationService.Current.NavigateTo(new ComputationProgressViewModel(projectViewModel, computationStrategy, true));

					// Compute it
					computationStrategy.ComputeAsync();
				}
			}
		}

		private bool OnCanComputeNodesWithoutComputation()
		{
			if (ProjectViewModel?.Model == null || Model == null)
			{
				return false;
			}
			if (ProjectViewModel.ComputationViewModel != null)
			{
				return false;
			}

			// Becomes true as soon as an enabled group under any row's parent node has an observed
			// value that is not computed. This is the same scan as GetNodesToCompute, so the
			// command is enabled exactly when that would return at least one node. An empty Model
			// yields false.
			bool isComputed = false;

			foreach (Item item in Model)
			{
				foreach (IEvaluatedPointsGroup group in BuildingDesign.Project.Helper.FindSemanticPath(item.ParentNode, "EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>())
				{
					if (group.IsEnabledInStructure)
					{
						IEvaluatedPointValue observedValue = group.ObservedValue;
						if (observedValue != null && !observedValue.IsComputed(group))
						{
							isComputed = true;
							break;
						}
					}
				}
				if (isComputed)
				{
					break;
				}
			}
			return isComputed && !AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.IsComputationRunningOnAnyProject();
		}
		private void OnComputeNodesWithoutComputation()
		{
			// Computes the same nodes as the per-method commands, but passes a null method list to
			// PrepareComputation.
			ComputeNodes(null);
		}

		private bool OnCanComputeMethod(string methodId)
		{
			return methodId != null && methodId.StartsWith(ComputationMethodPrefix);
		}
		private void OnComputeMethod(string methodId)
		{
			if (methodId == null || !methodId.StartsWith(ComputationMethodPrefix))
			{
				return;
			}

			// For example, "ComputeMethod_Abc" becomes "Abc".
			methodId = methodId.Remove(0, ComputationMethodPrefix.Length);
			ComputeNodes(new string[] { methodId });
		}

		/// <summary>
		/// Collects each row's parent node once, as soon as one enabled group under it has an
		/// uncomputed observed value. AddNotContained keeps rows that share a parent from adding it
		/// twice.
		/// </summary>
		private List<ISceneNode<Vector3>> GetNodesToCompute()
		{
			// Get all nodes in results
			var nodes = new List<ISceneNode<Vector3>>();
			if (Model != null)
			{
				foreach (Item item in Model)
				{
					foreach (IEvaluatedPointsGroup group in BuildingDesign.Project.Helper.FindSemanticPath(item.ParentNode, "EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>())
					{
						if (group.IsEnabledInStructure)
						{
							IEvaluatedPointValue observedValue = group.ObservedValue;
							if (observedValue != null && !observedValue.IsComputed(group))
							{
								nodes.AddNotContained(item.ParentNode);
								break;
							}
						}
					}
				}
			}
			return nodes;
		}

		private bool OnCanExportToCAD()
		{
			return !Model.IsNullOrEmpty();
		}
		private void OnExportToCAD()
		{
			// If attaching fails, nothing is drawn and no message is shown. The failure message
			// appears only when drawing after a successful attach did not succeed.
			if (CADProvider.Instance.TryAttach(out IDisposable disposable))
			{
				bool result = false;
				using (disposable)
				{
					ICADInterop cadInterop = CADProvider.Instance.ActiveInterop;
					using (cadInterop.FocusCad())
					{
						result = DoExportToCAD(cadInterop);
					}
				}

				if (!result)
				{
					NavigationService.Current.ShowMessageBox(Properties.Resources.ExportFailed, ApplicationInfo.Instance.Name, BradazaMessageBoxButton.Ok, BradazaMessageBoxImage.Error);
				}
			}
		}

		private bool OnCanView(ISceneNode<Vector3> sceneNode)
		{
			return sceneNode != null;
		}
		private void OnView(ISceneNode<Vector3> sceneNode)
		{
			if (TypeHelper.IsNull(sceneNode))
			{
				return;
			}
			// Selects the node in the current project's scene and zooms to it. Without a project
			// model only the zoom command runs.
			BuildingDesign.Project.ProjectViewModel projecRoomViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as BuildingDesign.Project.ProjectViewModel;
			if (projecRoomViewModel != null)
			{
				if (projecRoomViewModel.Model != null)
				{
					projecRoomViewModel.Model.SelectedItems.SetFrom(sceneNode);
				}
				// Activate zoom on selected node.
				projecRoomViewModel.ExecuteCommand("ZoomSelectedNodes");
			}
		}

		private void OnRowRowDoubleClicked()
		{
			// With no selected row the node is null and OnView returns at once.
			ISceneNode<Vector3> node = SelectedItem?.SceneNode;
			OnView(node);
		}

		#endregion

		#region Helpers

		private void ComputeNodes(string[] usedMethodIds)
		{
			Vector3 computationOffset = ProjectViewModel.GetComputationOffset();
			var nodes = GetNodesToCompute();

			// Prepare computation strategy
			LorsaRa.Common.Computations.MultiComputation computationStrategy = ProjectViewModel.LightCalculator.PrepareComputation(nodes, computationOffset, usedMethodIds);

			if (!TypeHelper.IsNull(computationStrategy))
			{
				BuildingDesign.Project.ProjectViewModel projectViewModel = ProjectViewModel;
				// Closes it and go to regenerate page in ProjectsViewModel
				ExecuteCommand("Close");
				NavigationService.Current.NavigateTo(new ComputationProgressViewModel(projectViewModel, computationStrategy, OpenAgainAfterComputationIsDone));
				// Compute it
				computationStrategy.ComputeAsync();
			}
		}
		/// <summary>
		/// Draws the table in CAD coordinates relative to a picked base point, with each row 4
		/// units tall (twice height). Lines sit 1 unit above each text baseline. The first text row
		/// is at y = -2, each group name row and each item row step down by 4, and the outline ends
		/// 3 units below the last row. Any null from a drawing call aborts with false.
		/// </summary>
		private bool DoExportToCAD(ICADInterop cadInterop)
		{
			// Get Cad point to start
			double[] basePoint = cadInterop.GetPoint(CAD.Properties.Resources.FirstPoint);
			if (basePoint == null)
			{
				return false;
			}

			cadInterop.SetActiveLayer(Properties.Resources.Computation);

			List<Item> itemsCopy = GetFilteredItems();
			IGrouping<ItemGroup, Item>[] groupedItems = itemsCopy.GroupBy(i => i.Group).ToArray();

			// Number of body rows: one per item plus one name row per group.
			int gn = itemsCopy.Count + groupedItems.Length;
			// Vertical measures
			double height = 2.0;
			double halfHeight = height / 2.0;
			// Horizontal measures
			double actualWidth = 0.0;
			double currentPositionY = -height;
			// Widths are measured over the whole Model, not only the filtered rows, and the same
			// properties key both loops, so every column lookup finds an entry.
			Dictionary<IProperty, double> columnWidths = GetColumnWidths(_itemsProperties, Model);
			double currentWidth = columnWidths.Values.Sum();

			// Draw table lines
			double verticalLength = (gn * 2.0 * height) + (1.5 * height);
			for (int index = 0; index < ItemsProperties.Count; index++)
			{
				// line over the row
				if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0.0, currentPositionY + halfHeight, 0.0),
					   cadInterop.AddCADPoint(basePoint, currentWidth, currentPositionY + halfHeight, 0.0)) == null)
				{
					return false;
				}

				// Left border of the column
				if (index == 1)
				{
					// Through the heading only
					if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY + halfHeight, 0.0),
						cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY - (1.5 * height), 0.0)) == null)
					{
						return false;
					}

					// Through the items of every group, leaving out the rows with group names
					double groupPositionY = currentPositionY - (1.5 * height);
					foreach (IGrouping<ItemGroup, Item> itemGroup in groupedItems)
					{
						groupPositionY -= (2.0 * height);
						double groupEndY = groupPositionY - (2.0 * height * itemGroup.Count());

						if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, actualWidth, groupPositionY, 0.0),
							cadInterop.AddCADPoint(basePoint, actualWidth, groupEndY, 0.0)) == null)
						{
							return false;
						}

						groupPositionY = groupEndY;
					}
				}
				else
				{
					if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY + halfHeight, 0.0),
						   cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY - verticalLength, 0.0)) == null)
					{
						return false;
					}
				}

				// Draw headers
				string header = ItemsProperties[index].NameWithMetadata();
				double width = columnWidths[ItemsProperties[index]];
				var entity = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, actualWidth + 1.0, currentPositionY, 0.0), width * cadInterop.DwgScale, height * cadInterop.DwgScale, header);
				if (entity == null)
				{
					return false;
				}
				actualWidth += width;
			}

			// Right border of the table
			if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY + halfHeight, 0.0),
				cadInterop.AddCADPoint(basePoint, actualWidth, currentPositionY - verticalLength, 0.0)) == null)
			{
				return false;
			}

			// Fill cells
			actualWidth = 0.0;
			// Each group writes a full-width name row and then one row per item. actualWidth
			// restarts at 0 for every row, so the cells line up with the header columns.
			foreach (IGrouping<ItemGroup, Item> itemGroup in groupedItems)
			{
				currentPositionY -= (2.0 * height);

				// Line over group
				if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0.0, currentPositionY + halfHeight, 0.0),
					cadInterop.AddCADPoint(basePoint, currentWidth, currentPositionY + halfHeight, 0.0)) == null)
				{
					return false;
				}

				// Name of group
				actualWidth = 0.0;
				var entity = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, actualWidth + 1.0, currentPositionY, 0.0), currentWidth * cadInterop.DwgScale, height * cadInterop.DwgScale, itemGroup.Key.Name);
				if (entity == null)
				{
					return false;
				}

				// Group info lines and text
				foreach (Item item in itemGroup)
				{
					actualWidth = 0.0;
					currentPositionY -= (2.0 * height);

					if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0.0, currentPositionY + halfHeight, 0.0),
						cadInterop.AddCADPoint(basePoint, currentWidth, currentPositionY + halfHeight, 0.0)) == null)
					{
						return false;
					}

					foreach (IProperty property in ItemsProperties)
					{
						double width = columnWidths[property];
						object value = LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(property, item, null, false, null);
						string text = value?.ToString();
						// Empty cells draw nothing but still advance by the column width.
						if (!string.IsNullOrEmpty(text))
						{
							// Group info text
							entity = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, actualWidth + 1.0, currentPositionY, 0.0), width * cadInterop.DwgScale, height * cadInterop.DwgScale, text);
							if (entity == null)
							{
								return false;
							}

							// Validity color of text
							var colorProperty = value as ItemValueWithLimit;
							// Only values with a limit are coloured, green when valid and red when
							// not; other values keep the layer colour.
							if (colorProperty != null)
							{
								if (colorProperty.IsValid)
								{
									dynamic textEntity = entity; // To workaround Cad interop color access
									textEntity.color = CADColors.Green;
								}
								else
								{
									dynamic textEntity = entity; // To workaround Cad interop color access
									textEntity.color = CADColors.Red;
								}
							}
						}

						actualWidth += width;
					}
				}
			}

			// Draw last line
			if (cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0.0, currentPositionY - 1.5 * height, 0.0),
				cadInterop.AddCADPoint(basePoint, currentWidth, currentPositionY - 1.5 * height, 0.0)) == null)
			{
				return false;
			}

			return true;
		}

		#region Export View

		/// <summary>
		/// Returns a copy of Model without the rows that fail any condition attached to a column's
		/// metadata. Columns without a condition add none, and with no conditions at all every row
		/// is kept. The copy is filtered backwards so that RemoveAt does not shift rows still to be
		/// checked.
		/// </summary>
		private List<Item> GetFilteredItems()
		{
			List<Item> itemsCopy = Model.ToList();

			// Remove all items that not satisfy condition. Starting from the end of list.
			ICondition<object>[] conditions = ItemsProperties.Select(p => Metadata<object>.Condition[p.Metadata]).NonNull().ToArray();
			for (int i = itemsCopy.Count - 1; i >= 0; i--)
			{
				var item = itemsCopy[i];
				if (!conditions.All(c => c.IsSatisfied(item)))
				{
					itemsCopy.RemoveAt(i);
				}
			}
			return itemsCopy;
		}
		/// <summary>
		/// Each column's width is 1.75 per character plus 10, taken from the longest of the header
		/// text and every non-empty value text. For example, a header "Name" gives 17, a value
		/// "123.45" gives 20.5, and the column gets 20.5.
		/// </summary>
		private Dictionary<IProperty, double> GetColumnWidths(IEnumerable<IProperty> properties, IEnumerable<object> items)
		{
			Dictionary<IProperty, double> dictionary = new Dictionary<IProperty, double>();

			// Set default width
			foreach (IProperty property in properties)
			{
				string name = property.NameWithMetadata();
				dictionary[property] = (name.Length * 1.75) + 10.0;
			}

			// Check for biggest length
			foreach (IProperty property in properties)
			{
				double current = dictionary[property];
				foreach (object item in items)
				{
					object value = LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(property, item, null, false, null);
					if (value != null)
					{
						string text = value.ToString();
						if (!string.IsNullOrEmpty(text))
						{
							double width = (text.Length * 1.75) + 10.0;
							if (width > current)
							{
								current = width;
							}
						}
					}
				}
				dictionary[property] = current;
			}
			return dictionary;
		}

		private static void AddItemsFromEvaluatedPointsGroup(IList<Item> items, List<IProperty> properties, ISceneNode<Vector3> node)
		{
			// Disabled groups and groups whose observed value has no values provider produce no
			// row.
			if (!(node is IEvaluatedPointsGroup group) || !group.IsEnabledInStructure)
			{
				return;
			}

			IValuesProvider valueProvider = group.ObservedValue?.ValuesProvider;
			if (valueProvider == null)
			{
				return;
			}

			Mode notMode = Helper.ComputationMode(group);
			string modeName = notMode?.Name.CurrentOrDefault();

			ISceneNode<Vector3> nodeOwner = null;
			// An explicit road owner stored on the node takes precedence. Otherwise the first
			// parent found in _groupNodeSemantics order becomes the owner, and it stays null when
			// none is found.
			if (node.DP.Contains("EvaluatedPointsGroupRoadOwner"))
			{
				nodeOwner = node.DP["EvaluatedPointsGroupRoadOwner"] as ISceneNode<Vector3>;
			}
			if (nodeOwner == null)
			{
				foreach (var sematicRoot in _groupNodeSemantics)
				{
					nodeOwner = BuildingDesign.Project.Helper.FindSemanticParent(node, sematicRoot);
					if (nodeOwner != null)
					{
						break;
					}
				}
			}

			var item = new Item(BuildingDesign.EvaluatedPointsGroups.Helper.GetFormatedName(group), modeName, nodeOwner, group);
			// The provider fills the row's values and may append columns to the shared properties
			// list, which later groups and the filter in DoRegenerate then see.
			valueProvider.AddValues(item, properties, group);
			items.Add(item);
		}
		/// <summary>
		/// Writes row 1 as headers, then for each group a bold name row in column A followed by one
		/// row per item. For example, a group with two items fills rows 2 to 4, and the next group
		/// name lands on row 5.
		/// </summary>
		private static void ExportToExcel(WorkbookPart workBookPart, Worksheet workSheet, IGrouping<ItemGroup, Item>[] groupedItems, IList<IProperty> properties)
		{
			// Column A is current
			string columnName = "A";

			// Generate style sheet used to define format of cell
			OpenDocumentHelper.GenerateStyleSheet(workBookPart);

			// Add header row
			AddHeaders(workSheet, properties, 1, columnName);

			uint rowIndex = 2;
			foreach (IGrouping<ItemGroup, Item> itemGroup in groupedItems)
			{
				// Add group row
				Cell cell = OpenDocumentHelper.GetCell(workSheet, rowIndex, columnName);
				// The Excel group name is resolved through SummaryItemGroupDescription, while the
				// CAD export uses the group key's Name.
				cell.CellValue = new CellValue(SummaryItemGroupDescription.ResolveGroupName(itemGroup.Key));
				cell.DataType = new EnumValue<CellValues>(CellValues.String);
				cell.StyleIndex = 1u; // Bold font
				rowIndex++;

				foreach (Item item in itemGroup)
				{
					// Every item row starts again at column A.
					string localColumName = columnName;

					foreach (IProperty property in properties)
					{
						object value = property[item, null];
						// A null value leaves its cell unwritten, but the column still advances so
						// that later values stay under their headers.
						if (TypeHelper.IsNull(value))
						{
							localColumName = OpenDocumentHelper.NextColumnName(localColumName);
							continue;
						}

						cell = OpenDocumentHelper.GetCell(workSheet, rowIndex, localColumName);
						OpenDocumentHelper.SetValue(cell, value);
						// The Name column keeps the default style, and the other columns get style
						// 2. A value with a limit then overrides this with 5 when valid or 4 when
						// not.
						if (property.Name != "Name")
						{
							cell.StyleIndex = 2u; // Bold font
						}

						if (value is ItemValueWithLimit)
						{
							if ((value as ItemValueWithLimit).IsValid)
							{
								cell.StyleIndex = 5u; // Bold font and green background
							}
							else
							{
								cell.StyleIndex = 4u; // Bold font and red background
							}
						}

						localColumName = OpenDocumentHelper.NextColumnName(localColumName);
					}

					rowIndex++;
				}
			}

			// Always last. Sets correct width on columns
			OpenDocumentHelper.GenerateColumns(workSheet, 1, properties.Count);
		}

		#endregion

		#endregion
	}
}
