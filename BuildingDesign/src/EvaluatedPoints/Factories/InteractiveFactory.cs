/*
 * Lets the user place an evaluated point with the scene editor's point tool and then finishes it
 * through a wizard. DoActivate borrows the editor's PointNodeFactory: it saves that factory's
 * AddNodeToEditor delegate on the modelling helper's value stack, redirects it to
 * AddNodeToProject, enables the factory and remembers the current selection. When the tool becomes
 * disabled, OnFactoryPropertyChanged undoes all of this and runs the AddEvaluatedPointWithWizard
 * command. GetTransformation then takes the picked point from the root node tagged with this
 * factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.Project;

// ReSharper disable once CheckNamespace
namespace BuildingDesign.EvaluatedPoints.Factories;

public class InteractiveFactory : Factory
{
    #region Constructor

    public InteractiveFactory()
        : base(Properties.Resources.OnePointFactoryName, LorsaRa.Common.Properties.Resources.Group_General) { }

    /// <inheritdoc />
    public override bool IsInteractive => true;
    #endregion

    #region Public
    /// <inheritdoc />
    public override string Id => "EvaluatedPoints_InteractiveFactory";

    #endregion

    #region Overrides
    protected override void DoActivate()
    {
            var factory = SelectGeometryFactory(ProjectViewModel.SceneEditor.Factories);
            // Removing before adding keeps a single subscription if the factory is activated
            // again.
            factory.PropertyChanged -= OnFactoryPropertyChanged;
            factory.PropertyChanged += OnFactoryPropertyChanged;
            // The key must match the PopValue in OnFactoryPropertyChanged, which restores this
            // delegate.
            ProjectViewModel.SceneEditor.ModellingHelper.PushValue("InteractiveEvaluatedPointFactory.Factory.AddNodeToEditor", factory.AddNodeToEditor);
            factory.AddNodeToEditor = AddNodeToProject;
            factory.IsEnabled = true;
            _selectedNodes = ProjectViewModel.SceneManager.SelectedNodes.ToArray();
    }
    protected  override ITransformation<Vector3, double> GetTransformation()
    {
        var pvm = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;
        var ef = pvm.SceneEditor.SceneManager.Root.Children.FirstOrDefault(n => n.DP.GetValue(BuildingDesign.Helper.InteractiveFactoryProperty, true) == this);
        if (ef == null)
            return null;

        // The tagged node is taken out of the scene, so only its transformation is kept.
        pvm.SceneEditor.SceneManager.Root.Children.Remove(ef);

        GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Point> gn = ef.Children.FirstOrDefault() as GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Point>;
        // Null when the tagged node has no point geometry as its first child.
        if (!gn.IsNull())
            return gn.GlobalTransformation;
        return null;

    }

    #endregion

    #region Helpers

    /// <summary>
    /// Selection captured at activation; it is restored and cleared when the pick ends.
    /// </summary>
    private ISceneNode<Vector3>[] _selectedNodes;

    private SceneNodeFactory<Vector3> SelectGeometryFactory(IEnumerable<SceneNodeFactory<Vector3>> factories)
    {
        return factories.FirstOrDefault(f => f is PointNodeFactory);
    }

    private async void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SceneNodeFactory<Vector3>.IsEnabled))
        {
            var factory = sender as SceneNodeFactory<Vector3>;

            // Only the switch to disabled ends the pick; enabling is ignored.
            if (factory.IsEnabled)
                return;

            factory.PropertyChanged -= OnFactoryPropertyChanged;
            factory.AddNodeToEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveEvaluatedPointFactory.Factory.AddNodeToEditor");

            ProjectViewModel.SceneManager.SelectedNodes.SetFrom(_selectedNodes);
            _selectedNodes = null;
            var pvm = ProjectViewModel;
            // remove this from vm.
            ProjectViewModel = null;

            // pvm was kept before ProjectViewModel was cleared because the command still runs on
            // it. The one-millisecond delay, used only when a WPF application exists, lets the
            // IsEnabled notification finish before the wizard command runs.
            var parameters = Tuple.Create<Factory, int>(this, 1);
            // Hack
            if (System.Windows.Application.Current != null)
                await Task.Delay(1); // make it async

            // Add it back with a dialog
            pvm.ExecuteCommand("AddEvaluatedPointWithWizard", parameters);
        }
    }

    #endregion
}
