/*
 * Base for building-geometry factories whose shape is drawn through another scene factory, which
 * each subclass picks. Activation subscribes to that factory's property changes, pushes its
 * AddNodeToEditor handler onto the modelling helper's value stack, swaps in AddNodeToProject and
 * enables it. When that factory becomes disabled, the saved handler is popped back, the project
 * reference is cleared and the AddBuildingGeometry command runs with this factory and 1.
 * CreateBuildingGeometry then takes the drawn node out of the scene and reuses its first child's
 * geometry and global pose.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.Building.Factories
{
    public abstract class InteractiveFactory : BuildingGeometryNodeFactory
    {
        protected abstract SceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel);


        /// <summary>
        /// Only IsEnabled changes matter here. Becoming enabled does nothing, and becoming disabled
        /// hands off to OnDisabled.
        /// </summary>
        private void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
            {
                SceneNodeFactory<Vector3> factory = sender as SceneNodeFactory<Vector3>;

                if (!factory.IsEnabled)
                    OnDisabled(factory);
            }
        }

        #region Constructor
        public InteractiveFactory(string name, string description = null)
            : base(name, description)
        { }
        #endregion

        public override bool IsInteractive
        {
            get { return true; }
        }

        #region Methods
        public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
        {
            // CAD factories skip this step. Otherwise the parent's inverse global transformation
            // keeps the node at its global position once attached. A parent with no global
            // transformation leaves the node unchanged.
            if (!IsCADFactory)
            {
                ITransformation<Vector3, double>? inverseTransformation = nodeParent.GlobalTransformation?.Inverse;
                if (inverseTransformation != null)
                    sceneNode.Transform(inverseTransformation);
            }

            base.AddNodeToParent(nodeParent, sceneNode, index);
        }
        #endregion

        #region Building methods
        protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> buildingTransformation)
        {
            // The drawn node is looked up only among the root's direct children, by the factory
            // stored in its InteractiveFactoryProperty.
            ISceneNode<Vector3> interactiveNode = ProjectViewModel.SceneEditor.SceneManager.Root.Children.FirstOrDefault(
                                    n => n.DP.GetValue(Helper.InteractiveFactoryProperty, true) == this);
            if (interactiveNode != null)
            {
                // The drawn node is removed from the scene, so it does not remain beside the
                // building geometry made from it.
                if (interactiveNode.Parent != null)
                    interactiveNode.Parent.Children.Remove(interactiveNode);
                else
                    ProjectViewModel.SceneEditor.SceneManager.Root.Children.Remove(interactiveNode);

                IGeometryNode<Vector3>? geometryNode = interactiveNode.Children.FirstOrDefault() as IGeometryNode<Vector3>;
                if ((geometryNode?.Geometry as IHaveBoundingRegion<Vector3>)?.BoundingBox != null)
                {
                    // Height is twice the bounding box half size along X2, so a half size of 1.5
                    // gives a height of 3.
                    BuildingHeight =
                        2 * (geometryNode.Geometry as IHaveBoundingRegion<Vector3>).BoundingBox.HalfSize.X2;

                    buildingTransformation = geometryNode.GlobalTransformation;

                    return geometryNode.Geometry as IGeometry;
                }
            }

            // If no drawn node or no bounded geometry is found, both the geometry and the
            // transformation come back null.
            buildingTransformation = null;

            return null;
        }
        #endregion

        #region Activation
        protected override void DoActivate()
        {
            // Listen for the selected interactive factory to be activated or deactivated. If deactivate, 
            // put it on hold and take control of the AddNodeToEditor function. If it activated,
            // restore the previous AddNodeToEditor function.
            SceneNodeFactory<Vector3> factory = SelectGeometryFactory(ProjectViewModel);

            // Removing before adding keeps a single subscription when DoActivate runs more than
            // once.
            factory.PropertyChanged -= OnFactoryPropertyChanged;
            factory.PropertyChanged += OnFactoryPropertyChanged;

            // OnDisabled pops this value under the same key, so each activation must be matched by
            // one disable.
            ProjectViewModel.SceneEditor.ModellingHelper.PushValue("InteractiveFactory.Factory.AddNodeToEditor",
                factory.AddNodeToEditor);
            factory.AddNodeToEditor = AddNodeToProject;
            factory.IsEnabled = true;
        }
        #endregion

        #region CreateNode
        /// <summary>
        /// This returns null while no project view model is set, which is the state OnDisabled
        /// leaves behind.
        /// </summary>
        protected override ISceneNode<Vector3> CreateNode()
        {
            if (ProjectViewModel == null)
                return null;

            return base.CreateNode();
        }
        #endregion

        #region Events
        protected async virtual void OnDisabled(SceneNodeFactory<Vector3> factory)
        {
            factory.PropertyChanged -= OnFactoryPropertyChanged;

            factory.AddNodeToEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue
                <Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveFactory.Factory.AddNodeToEditor");

            // The project view model is kept in a local before the property is cleared, because
            // the command at the end runs on it.
            ProjectViewModel projectViewModel = ProjectViewModel;

            Tuple<BuildingGeometryNodeFactory, int> param = Tuple.Create<BuildingGeometryNodeFactory, int>(this, 1);

            ProjectViewModel = null;

            // Without a running WPF application, the command runs at once. Otherwise it runs after
            // yielding for at least one millisecond.
            if (Application.Current != null)
                await Task.Delay(1);

            projectViewModel.ExecuteCommand("AddBuildingGeometry", param);
        }
        #endregion
    }
}
