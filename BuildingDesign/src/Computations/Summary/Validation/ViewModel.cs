/*
 * Drives the validation page. It asks every INodeValidationService in the current project's
 * service provider for the nodes that service checks, validates each of those nodes, and shows the
 * collected issue rows. Regeneration reads the ProjectViewModel and builds the Item array.
 * ProcessRegenerationResult then stores that array as Model and updates the header text and
 * colour. A view command and a row double-click both lead to the same step: they select the row's
 * scene node in the current project and zoom to it.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Openings;
using BuildingDesign.Project;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Computations.Summary.Validation;

public class ViewModel : PageViewModelBase<Item[]>
{
    /// <summary>
    /// Registered once in the static constructor as a writable string with a null default, using
    /// the shared Description text as its display name. It is the second table column.
    /// </summary>
    public static readonly DynamicProperty IssueDescriptionProperty;

    private ObservableCollectionEx<IProperty> _itemsProperties;

    static ViewModel()
    {
        IssueDescriptionProperty = DynamicProperty.Register<string>("IssueDescription", default(string), writable: true);

        LorsaRa.Common.Metadata.Name[IssueDescriptionProperty.Metadata] = LorsaRa.Common.Properties.Resources.Description;
    }

    public ViewModel()
    {
        _itemsProperties = new ObservableCollectionEx<IProperty>();

        _itemsProperties.Add(Item.NameProperty);
        _itemsProperties.Add(IssueDescriptionProperty.Property);

        Header = BuildingDesign.Properties.Resources.Validation;
    }

    public ObservableCollectionEx<IProperty> ItemsProperties => _itemsProperties;

    protected override object GetRegenerationData() => ProjectViewModel;

    protected override object DoRegenerate(object inputData)
    {
        // Returns null, not an empty array, when there is no project or no validation service.
        // ProcessModel treats null and empty the same way.
        ProjectViewModel projectViewModel = inputData as ProjectViewModel;        
        Project.Project? project = projectViewModel?.Model;

        if (project is null)
            return null;

        var validationServices = projectViewModel.ServiceProvider.GetServices<INodeValidationService>();

        if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(validationServices))
            return null;

        List<Item> items = new List<Item>();
        
        var sceneRoot = project.Scene();

        foreach (var service in validationServices)
        {
            var nodes = service.FindNodesForValidation(sceneRoot);

            // A service with no nodes, or a node with no issues, adds nothing. Rows keep the
            // service order first, then the node order.
            if (nodes is null || nodes.Length == 0)
                continue;

            foreach (var node in nodes)
            {
                Item[] nodeItems = service.Validate(projectViewModel, node);

                if (nodeItems is null || nodeItems.Length == 0)
                    continue;

                items.AddRange(nodeItems);
            }            
        }

        UpdateGroups(items);

        return items.ToArray();
    }

    protected override void ProcessRegenerationResult(object result)
    {
        Model = result as Item[];
        ProcessModel(); 
    }

    private void ProcessModel()
    {
        if (!LorsaRa.Common.Collections.Helper.IsNullOrEmpty(Model))
        {
            // For example, three issues give the Validation resource text followed by " (3)" and a
            // tinted header background. An empty or null model restores the plain text and clears
            // the colour.
            Header = $"{BuildingDesign.Properties.Resources.Validation} ({Model!.Length})";
            HeaderBackgroundColor = new AColor(0.75, new ColorSRGB(244, 67, 54, 255));
        }
        else
        {
            Header = BuildingDesign.Properties.Resources.Validation;
            HeaderBackgroundColor = null;
        }
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        Commands.AddViewCommand<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>(OnView, OnCanView);

        Commands.Add<RoutedEventArgs>(OnRowRowDoubleClicked, null, "RowDoubleClicked", "RowDoubleClicked");
    }

    private bool OnCanView(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode) => sceneNode is not null;

    private void OnView(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode)
    {
        if (sceneNode.IsNull())
            return;

        // Uses the application's current project rather than this page's ProjectViewModel. It sets
        // that project's selection from the node before running ZoomSelectedNodes.
        ProjectViewModel? projectViewModel = LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;

        if (projectViewModel is not null)
        {
            if (projectViewModel.Model is not null)
                LorsaRa.Common.Collections.Helper.SetFrom(projectViewModel.Model.SelectedItems, sceneNode);

            projectViewModel.ExecuteCommand("ZoomSelectedNodes");
        }
    }

    private void OnRowRowDoubleClicked(RoutedEventArgs parameter)
    {
        if (parameter.OriginalSource is not DependencyObject dependencyObject)
            return;

        // The click may come from an element inside the table, so the source itself or its nearest
        // PropertyTable ancestor is used. The row acted on is that table's selected Item.
        PropertyTable? propertyTable = dependencyObject is PropertyTable ? dependencyObject as PropertyTable : dependencyObject.FindParent<PropertyTable>();

        if (propertyTable is null)
            return;

        if ((propertyTable.SelectedItem as Item)?.SceneNode is ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode)
            OnView(sceneNode);
	}
}
