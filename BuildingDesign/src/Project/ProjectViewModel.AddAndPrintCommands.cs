/*
 * Command handlers for a project view model, each paired where applicable with an OnCan check that
 * disables it while IsManipulatingOn is set or the needed editor, building, room or model is
 * missing. Roof, ceiling and map commands create scene content inside undoable ActionStack
 * transactions and then select the result so the property panel shows it. Printing first gathers
 * validation messages, may route through a confirmation page, and then builds a report and opens
 * its preview. Opening commands switch the scene editor into an interactive mode by enabling a
 * node factory or selector, overriding editor settings, and subscribing to PropertyChanged so a
 * later handler can finish the work once the user is done.
 */
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Common.MVVM;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Threading.Tasks;
using System.Collections;
using LorsaRa.Modelling.Scene.D3.Factories;
using BuildingDesign.Project.Tree;
using LorsaRa.UI.WPF;
using LorsaRa.Common;
using BuildingDesign.Computations;
using BuildingDesign.Geolocation;
using BuildingDesign.Opening;
using BuildingDesign.Computations.Summary.Validation;
using BuildingDesign.Computations.Summary;
using LorsaRa.UI.WPF.Reports;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Reports;
using BuildingDesign.Report;
using LorsaRa.Data;
using System.Windows.Controls;
using BuildingDesign.Opening.CADWizard;
using BuildingDesign.CAD;
using BuildingDesign.Room;
using BuildingDesign.Roof;

namespace BuildingDesign.Project
{
    public partial class ProjectViewModel :
        SimpleViewModelBase<Project>,
        IWeakEventListener
    {
        /// <summary>
        /// Enabled only when the selection is a geometry node whose semantic is "BuildingGeometry";
        /// roofs created below get that same semantic, so selecting an existing roof also passes
        /// this check.
        /// </summary>
        private bool OnCanAddRoof(object parameter)
        {
            if (IsManipulatingOn)
                return false;

            if (this.SceneEditor == null ||
                this.CurrentBuilding == null)
                return false;

            if (!(SelectedItem is IGeometryNode))
                return false;

            if (Helper.Semantic(SelectedItem as IGeometryNode) != "BuildingGeometry")
                return false;

            return true;
        }

        /// <summary>
        /// Reuses a roof instead of stacking a second one on the same base. Selecting a RoofNode
        /// reselects it, and selecting a wall base finds the building's roof whose BaseNode is that
        /// base. A new roof is created only when neither case applies.
        /// </summary>
        private void OnAddRoof(object parameter)
        {
            var baseNode = SelectedItem as IGeometryNode;
            if (baseNode == null)
                return;

            var previousSelection = Model.SelectedItems.ToArray();
            Model.SelectedItems.Clear();

            RoofNode roofNode;
            if (baseNode is RoofNode)
                roofNode = baseNode as RoofNode;
            else
            {
                // Matching is by reference to the base node, so only a roof built over this exact
                // node is reused.
                roofNode = CurrentBuilding.Children.OfType<RoofNode>().FirstOrDefault(n => n.BaseNode == baseNode);

                if (roofNode == null)
                {
                    var defaultRoof = Helper.CreateGeneralObjectIlluminationMaterial();

                    roofNode = new RoofNode(new PolygonRoof(), baseNode, defaultRoof)
                    {
                        Layer = Model.GetLayer(Project.RoofsLayerId),
                    };

                    // The semantic is set before the node is added to the building, so
                    // OnCanAddRoof accepts the new roof as soon as it is selected.
                    Helper.SetSemantic(roofNode, "BuildingGeometry");
                    roofNode.Name = Properties.Resources.Roof;
                    CurrentBuilding.Children.Add(roofNode);
                    // Geometry is built only after the node is in the building's children.
                    roofNode.UpdateGeometry();

                    OnNodeCreated(roofNode);
                }
            }
            
            // Runs for both reused and new roofs, so the command always leaves the roof selected
            // and the property panel refreshed.
            Model.SelectedItems.SetFrom(roofNode);
            OnPropertiesControlValueTimer(null, null);
        }

        private bool OnCanAddCeiling(object parameter)
        {
            if (IsManipulatingOn)
                return false;

            if (this.SceneEditor == null)
                return false;

            if (this.CurrentRoom == null)
                return false;

            return true;
        }

        /// <summary>
        /// Guards are repeated from OnCanAddCeiling because the command may be invoked directly. A
        /// ceiling is a PolygonRoof stored on the room's Roof property.
        /// </summary>
        private void OnAddCeiling(object parameter)
        {
            if (this.SceneEditor == null)
                return;

            if (this.CurrentRoom == null)
                return;

            // Only a missing ceiling is created, inside its own undo transaction. An existing one
            // is just selected again.
            if(this.CurrentRoom.Roof == null)
            {
                using (Model.ActionStack.BeginTransaction(Properties.Resources.CreateCeiling))
                {
                    this.CurrentRoom.Roof = new BuildingDesign.Roof.PolygonRoof();
                }
            }

            Model.SelectedItems.SetFrom(this.CurrentRoom.Roof);
            OnPropertiesControlValueTimer(null, null);
        }

        private bool OnCanAddMapNode()
        {
            return true;
        }

        private void OnAddMapNode()
        {
            var project = this.Model;
            var viewModel = new MapNodeViewModel();

            // Pre-fills the map search with the project's address text, so the map page opens on
            // the project location.
            if (!project.IsNull())
                viewModel.Query = project.GetTextAddress();

            // NavigateTo returns a nullable bool. GetValueOrDefault turns a null result into
            // false, so a node is added only when the page reports true and returned at least one
            // map node.
            if (NavigationService.Current.NavigateTo(viewModel).GetValueOrDefault() &&
                !viewModel.MapNodes.IsNullOrEmpty())
            {
                using (Model.ActionStack.BeginTransaction(Properties.Resources.AddMapNode))
                {
                    var node = new SceneNode<Vector3>(viewModel.MapNodes);
                    Helper.SetSemantic(node, "Map");
                    // Falls back to the localized "Map" name when the chosen item has no name.
                    node.Name = viewModel.SelectedItem.Name ?? Properties.Resources.Map;
                    Helper.Scene(Model).Children.Add(node);

                    // Zoom all building geometries
                    this.ExecuteCommand("AutoZoomCamera");
                    // Zooming and the creation callback run inside the same transaction as the
                    // add.
                    OnNodeCreated(node);
                }
            }

            // Runs whether or not a map node was added, so the page's state is reset on cancel
            // too.
            viewModel.Clear();
        }

        private void OnHelp(object parameter)
        {
            // The help viewer receives the projects list's current project rather than this view
            // model's Model.
            var selectedProject = AppInitialization<BuildingDesignInitialization>.Instance
                .ProjectsViewModel.GetCurrentProject() as Project;

            // With StaysOpen false the popup closes as soon as the user clicks outside it, and it
            // is centred on the main window.
            var popup = new Popup()
            {
                Placement = PlacementMode.Center,
                AllowsTransparency = false,
                StaysOpen = false,
                PlacementTarget = Application.Current.MainWindow,
                Child = new HelpViewer(selectedProject),
            };

            PopupHelper.OpenAndFocus(popup);
        }

        private bool OnCanPrint(object parameter)
        {
            if (this.IsManipulatingOn ||
                this.Model == null)
                return false;

            return true;
        }

        /// <summary>
        /// Collects validation messages in three steps: reported issues, uncomputed points and
        /// obsolete area computations. If any exist, the user must confirm on a validation page
        /// before printing continues.
        /// </summary>
        private async Task OnPrint(object parameter)
        {
            var projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel;
            var project = this.Model;

            // Validate
            var computationViewModel = new Computations.Summary.ViewModel(this);
            // The validation page is taken from the summary's page list; when none exists, the
            // issue check is skipped entirely.
            var validationViewModel = computationViewModel.PageViewModels.OfType<Computations.Summary.Validation.ViewModel>().FirstOrDefault();

            // Regenerated before Model is read, so the issue list reflects the project's current
            // state.
            if (validationViewModel != null)
                await validationViewModel.RegenerateAsync();

            var validationMessages = new List<string>();

            // Validate something missing
            if (validationViewModel != null && !validationViewModel.Model.IsNullOrEmpty())
            {
                validationMessages.Add(Properties.Resources.Validation_ThereAreIssuesInProject);
            }

            // Called only after the validation result has been read, since the summary view model
            // is not used again.
            computationViewModel.Clear();

            // Validate unratio computations
            if (!IsAllComputed())
            {
                validationMessages.Add(Properties.Resources.SomePointsNotComputed);
            }

            var isPerspectiveComputed = true;
            // Area nodes flagged with ComputationIsObsoleteProperty mark the result as not up to
            // date; isPerspectiveComputed passes that to the validation page.
            var panoramicSceneNodes = Helper.FindSemanticPath(Helper.Scene(project), "Area", true)
                .Where(a => a.Value<bool>(Computations.Helper.ComputationIsObsoleteProperty));
            
            if (panoramicSceneNodes.Any())
            {
                validationMessages.Add(Properties.Resources.Validation_SomeComputationsAreObsolete);
                isPerspectiveComputed = false;
            }

            if (validationMessages.Count > 0)
            {
                // Navigate to validation page
                var validationMessagesarsViewModel = new BeforePrintValidationViewModel(this, isPerspectiveComputed)
                {
                    Model = validationMessages
                };

                // Printing stops unless the validation page returns true; a cancelled or null
                // result aborts.
                if (!NavigationService.Current.NavigateTo(validationMessagesarsViewModel, true).GetValueOrDefault())
                    return;
            }

            // Without a DocumentFactory registered on the projects model, printing ends silently.
            if (projectViewModel.Model.Factories.OfType<DocumentFactory>().FirstOrDefault() == null)
                return;

            // The template is created lazily through DocumentFactory from the report passed in.
            // DataContext is the projects-model entry whose Data is this project.
            var report = new LorsaRa.UI.WPF.Reports.Report(r =>
            {
                var template = DocumentFactory.CreateReportTemplate(r);
                return template;
            })
            {
                ReportSettings = project.ReportSettings,
                DataContext = projectViewModel.Model.FirstOrDefault(d => d.Data == project),
            };

            report.UpdateTemplate();

            if (report.Template != null)
            {
                // Adjust FixedPage size by page setup
                // Because of margin size calculation
                report.Template.UpdateReportSettingsPageSizeWithoutMarginAndBorderSize();
                // The template is cleared once the page size has been applied to the report
                // settings.
                report.Template = null;
            }

            // Awaited before the preview view model is built, so the report items are set up
            // first.
            await Report.Helper.SetupReportItems(this, true);

            var reportViewModel = new BuildingDesign.Report.ReportViewViewModel(LorsaRa.UI.WPF.Reports.ReportViewViewModel.GetDefaultPrinterName(), this);
            // The print job is named after the current project's file name.
            reportViewModel.JobDescription = projectViewModel
                .GetFileName(projectViewModel.Model.Current);
            reportViewModel.ReportSettings = base.Model.ReportSettings;
            reportViewModel.Report = report;
            // AutoRefresh is switched off before the preview is shown.
            reportViewModel.AutoRefresh = false;

            // The preview is shown in the main window, where its Edit shows the item too.
            NavigationService.Current.NavigateTo(reportViewModel, true);
        }

        private void OnLoaded()
        {
            TreeViewModel.UpdateCurrentRoom(CurrentRoomOrArea);
        }

        /// <summary>
        /// Enabled only for a list parameter containing at least one scene node; a single node,
        /// null or any other type disables the command.
        /// </summary>
        private bool OnCanRegeneratePositions(object parametr)
        {
            if (parametr is IList<object>)
                return (parametr as IList<object>).Any(o => o is ISceneNode<Vector3>);

            return false;
        }

        /// <summary>
        /// Renumbers every selected subtree inside one transaction, so a single undo reverts all of
        /// them.
        /// </summary>
        private void OnRegeneratePositions(object parameter)
        {
            var project = this.Model;
            var baseNodes = GetSelectedNodes(parameter as IList<object>, project);

            using (project.ActionStack.BeginTransaction(Properties.Resources.RegeneratePositions))
            {
                foreach (var baseNode in baseNodes)
                    RegeneratePositions(baseNode);
            }
        }

        /// <summary>
        /// All direct children lose their position first, so the next-position calculation for each
        /// child runs with none of the old sibling positions still set. Children then get new
        /// positions in their existing order. The walk is depth-first: each child is renumbered and
        /// then its own children are processed before the next sibling.
        /// </summary>
        private void RegeneratePositions(ISceneNode<Vector3> node)
        {
            foreach (var child in node.Children)
                child.ClearValue(Helper.PositionProperty);

            foreach (var child in node.Children)
            {
                var semantic = Helper.Semantic(child);

                // The position format depends on the child's semantic, so siblings of different
                // kinds can be numbered in different formats.
                var format = Helper.GetPositionFormat(semantic);
                var position = Helper.GetNextPosition(node, semantic, format);
                child.SetValue(Helper.PositionProperty, position);

                this.RegeneratePositions(child);
            }
        }

        /// <summary>
        /// Copies the supplier details stored in application settings onto the project's supplier.
        /// Nothing happens when there is no project or the supplier is not a Company.
        /// </summary>
        private void OnSetSupplierDataFromApplicationSettings()
        {
            var project = base.Model;
            var client = project?.Supplier as Company;

            if (client == default(Company))
                return;

            using (project.ActionStack.BeginTransaction(Properties.Resources.SetSupplierDataFromApplicationSettings))
            {
                var address = ApplicationSettings.Instance.GetValue<Address>(BuildingDesign.Helper.AddressProperty);
                var name = ApplicationSettings.Instance.GetValue<IMultiCulture<string>>(BuildingDesign.Helper.NameProperty);
                var contactPerson = ApplicationSettings.Instance.GetValue<string>(BuildingDesign.Helper.ContactPersonProperty);
                var phoneNumber = ApplicationSettings.Instance.GetValue<PhoneNumber>(BuildingDesign.Helper.PhoneNumberProperty);
                var email = ApplicationSettings.Instance.GetValue<Email>(BuildingDesign.Helper.EmailProperty);
                var webSite = ApplicationSettings.Instance.GetValue<WebSite>(BuildingDesign.Helper.WebSiteProperty);
                var logo = ApplicationSettings.Instance.GetValue<System.Windows.Media.ImageSource>(BuildingDesign.Helper.LogoProperty);

                // The address is copied only when settings hold one. City and Street are cloned,
                // while ZipCode is assigned as is.
                if (address != null)
                {
                    if (client.Address == null)
                        client.Address = new Address();

                    client.Address.City = address.City.CloneOrDefault();
                    client.Address.Street = address.Street.CloneOrDefault();
                    client.Address.ZipCode = address.ZipCode;
                }

                // Unlike the address, these fields are overwritten from settings without checking
                // whether a value is stored there.
                client.Name = name.CloneOrDefault();

                // A contact person is created when missing so GivenName can be set on it.
                if (client.ContactPerson == default(Person))
                    client.ContactPerson = new Person();

                client.ContactPerson.GivenName = contactPerson;
                client.Email = email.CloneOrDefault();
                client.WebSite = webSite.CloneOrDefault();
                client.PhoneNumber = phoneNumber.CloneOrDefault();
                client.SetValue(BuildingDesign.Helper.LogoProperty, logo);
            }
        }

        private bool OnCanAddOpening()
        {
            return IsManipulatingOn == false;
        }

        /// <summary>
        /// Starts interactive drawing of a wall opening with the line factory. Each step must
        /// precede enabling the factory: the camera becomes orthographic, and the current
        /// AddNodeToEditor callback and working-plane snapping are saved under named keys before
        /// being overridden. A transaction is begun without a using block, so it stays open after
        /// this method returns. The factory's PropertyChanged handler is subscribed to finish the
        /// action.
        /// </summary>
        private void OnAddRectangleOpeningToWall()
        {
            SetOrthoCamera();
            var factory = this.SceneEditor.Factories.OfType<LineNodeFactory>().FirstOrDefault();

            if (factory.IsNull())
                return;

            this.SceneEditor.ModellingHelper.PushValue("OpeningNodeFactory.AddNodeToEditor",
                factory.AddNodeToEditor);
            this.SceneEditor.ModellingHelper.PushValue("OpeningNodeFactory.SnapToWorkingPlane",
                this.Snapper.Settings.SnapToWorkingPlane);

            // From here on, nodes produced by the factory go to AddOpeningNodeToProject instead of
            // the editor's default handling.
            factory.AddNodeToEditor = AddOpeningNodeToProject;
            base.Model.ActionStack.BeginTransaction(Properties.Resources.AddOpeningToWall);

            this.Snapper.Settings.SnapToWorkingPlane = false;

            factory.IsEnabled = true;
            factory.PropertyChanged += OnOpeningLineNodeFactoryPropertyChanged;

            HideAllBuildingGeometries();
        }

        /// <summary>
        /// Same sequence as the wall variant, but the opening is drawn with the rectangle factory
        /// and a different PropertyChanged handler is attached.
        /// </summary>
        private void OnAddRectangleOpeningToCeiling()
        {
            SetOrthoCamera();
            var factory = this.SceneEditor.Factories.OfType<RectangleNodeFactory>().FirstOrDefault();

            if (factory.IsNull())
                return;

            this.SceneEditor.ModellingHelper.PushValue("OpeningNodeFactory.AddNodeToEditor",
                factory.AddNodeToEditor);
            this.SceneEditor.ModellingHelper.PushValue("OpeningNodeFactory.SnapToWorkingPlane",
                this.Snapper.Settings.SnapToWorkingPlane);

            factory.AddNodeToEditor = AddOpeningNodeToProject;
            base.Model.ActionStack.BeginTransaction(Properties.Resources.AddOpeningToWall);

            this.Snapper.Settings.SnapToWorkingPlane = false;

            factory.IsEnabled = true;
            factory.PropertyChanged += OnOpeningRectangleNodeFactoryPropertyChanged;
            HideAllBuildingGeometries();
        }

        /// <summary>
        /// The rectangle, ellipse and polygon variants differ only in the factory type passed to
        /// OnAddOpening, which is null if no factory of that type is registered.
        /// </summary>
        private void OnAddRectangleOpening()
        {
            OnAddOpening(this, this.SceneEditor.Factories.FirstOrDefault(f => f is RectangleNodeFactory));
        }

        private void OnAddEllipseOpening()
        {
            OnAddOpening(this, this.SceneEditor.Factories.FirstOrDefault(f => f is EllipseNodeFactory));
        }

        private void OnAddPolygonOpening()
        {
            OnAddOpening(this, this.SceneEditor.Factories.FirstOrDefault(f => f is PolygonNodeFactory));
        }

        /// <summary>
        /// Needs a current room or area. Running manipulators are stopped before the CAD wizard
        /// page opens.
        /// </summary>
        private void OnAddCADRectangleOpening()
        {
            if (CurrentRoomOrArea.IsNull())
                return;

            StopManipulators();
            var cadWizardData = new CADWizardData(this);
            NavigationService.Current.NavigateTo(cadWizardData, true);
        }

        /// <summary>
        /// Lets the user pick a whole surface to turn into an opening. The selection is cleared so
        /// the selector's first selected node afterwards is the user's pick. IsManipulatingOn set
        /// to true disables the roof, ceiling, print and opening commands above, and
        /// OnSelectorPropertyChanged completes the action.
        /// </summary>
        private void OnAddOpeningOverEntireWall()
        {
            this.SceneEditor.SceneManager.SelectedNodes.Clear();

            var observer = Observers.FirstOrDefault(f => f is SemanticSelector) as SemanticSelector;
            observer.IsEnabled = true;
            IsManipulatingOn = true;
            observer.PropertyChanged += OnSelectorPropertyChanged;

            HideAllBuildingGeometries();
        }

        private void OnSelectorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var observer = sender as SemanticSelector;

            // Acts only when the selector switches itself off. The handler unsubscribes at once,
            // so one pick is processed per start.
            if (e.PropertyName == nameof(SemanticSelector.IsEnabled) &&
                !observer.IsEnabled)
            {
                observer.PropertyChanged -= OnSelectorPropertyChanged;
                var baseNode = observer.Observable.SceneManager.SelectedNodes.FirstOrDefault();

                // If the user picked nothing, no opening is added.
                if (!baseNode.IsNull())
                {
                    using (base.Model.ActionStack.BeginTransaction(Properties.Resources.AddOpeningOverEntireWall))
                    {
                        // The opening is built from a clone of the picked node with its
                        // transformation removed and the generated flag cleared. The original node
                        // is passed to AddOpeningNode as the base, and the clone is converted into
                        // the opening node.
                        var clonedBaseNode = baseNode.Clone() as IGeometryNode;
                        clonedBaseNode.Transformation = null;
                        clonedBaseNode.SetIsGenerated(false);
                        AddOpeningNode(baseNode, clonedBaseNode, this.SceneManager);
                        ConvertPlanarGeometryNodeToOpeningNode(clonedBaseNode);
                    }
                }
            }
        }
    }
}
