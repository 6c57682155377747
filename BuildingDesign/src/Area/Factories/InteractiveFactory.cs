/*
 * Lets the user draw an area with an editor factory and then hands the drawing to the project.
 * DoActivate picks the editor factory and pushes its AddNodeToEditor delegate onto the
 * ModellingHelper stack under a fixed key. It then redirects the delegate to AddNodeToProject,
 * subscribes to PropertyChanged and enables the factory. When the factory turns disabled, the
 * handler pops the saved delegate back and clears ProjectViewModel. It then runs the "AddArea"
 * command with this factory. CreateAreaGeometry finds the root child tagged with this factory,
 * detaches it, and gives its first child's geometry and global transformation to the subclass's
 * CreateGeometry. Each push in DoActivate is matched by the pop in the handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign.Area.Factories
{
    /// <summary>An interactive area factoy</summary>
    public abstract class InteractiveFactory : Factory
    {
        #region Ctor

        /// <summary>The interactive area factory ctor</summary>
        /// <param name="name">The name</param>
        /// <param name="description">The description</param>
        public InteractiveFactory(string name, string description = null)
            : base(name, description)
        {
        }

        #endregion Ctor

        #region Properties

        /// <summary>Actually it is interactive</summary>
        public override bool IsInteractive
        {
            // Marks the factory as interactive, so the wizard does not zoom onto new nodes and
            // MoveByOthers in Factory would also be false.
            get { return true; }
        }

        /// <summary>
        /// Interactive areas are always appended directly to their parent by
        /// Factory.AddNodeToParent.
        /// </summary>
        public override bool MoveByOthers
        {
            get { return false; }
        }

        /// <summary>
        /// Interactive areas offer no node properties.
        /// </summary>
        public override IEnumerable<LorsaRa.Common.PropertyDefinitions.IProperty> NodeProperties
        {
            get { return Enumerable.Empty<LorsaRa.Common.PropertyDefinitions.IProperty>(); }
        }

        #endregion Properties

        #region Methods

        /// <summary>Selects the editor factory that draws the geometry</summary>
        /// <param name="sceneManager">The scene manager</param>
        /// <param name="sceneNodeFactories">The editor's factories</param>
        /// <returns>The geometry factory</returns>
        protected abstract ISceneNodeFactory<Vector3> SelectGeometryFactory(
            ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories);

        /// <summary>Creates the area geometry from the drawn geometry</summary>
        /// <param name="geometry">The drawn geometry</param>
        /// <param name="transformation">The transformation</param>
        /// <returns>The area geometry</returns>
        protected abstract IGeometry CreateGeometry(IGeometry geometry, ref MatrixD3 transformation);

        /// <summary>Sets the geometry factory to the editor's manager</summary>
        protected override void DoActivate()
        {
            // The editor factory is chosen from the scene editor's own manager and factory list.
            var geometryFactory = SelectGeometryFactory(
                   ProjectViewModel.SceneEditor.SceneManager, ProjectViewModel.SceneEditor.Factories);
            // The current delegate is saved before it is replaced, so the handler can restore it
            // when drawing ends.
            ProjectViewModel.SceneEditor.ModellingHelper.PushValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>(
                "InteractiveFactory.Factory.AddNodeToEditor", geometryFactory.AddNodeToEditor);
            geometryFactory.AddNodeToEditor = AddNodeToProject;
            // Removing the handler before adding it keeps repeated activations from subscribing
            // twice.
            geometryFactory.PropertyChanged -= OnFactoryPropertyChanged;
            geometryFactory.PropertyChanged += OnFactoryPropertyChanged;
            // Enabling comes last, so the handler is attached before IsEnabled changes; its later
            // change to false starts the hand-off.
            geometryFactory.IsEnabled = true;
        }

        /// <summary>Create a node by the manager and remove the factories geometry
        /// and move the created node to the project</summary>
        /// <returns>The area node</returns>
        protected override ISceneNode<Vector3> CreateNode()
        {
            // Without a project view model there is no scene editor to read from, so no node is
            // built.
            if (ProjectViewModel.IsNull())
            {
                return null;
            }

            return base.CreateNode();
        }

        protected override IGeometry CreateAreaGeometry(out ITransformation<Vector3, double> areaTransformation)
        {

            // Looks for the first root child whose InteractiveFactoryProperty holds this very
            // factory instance, which is compared by reference.
            var areaParent = ProjectViewModel.SceneEditor.SceneManager.Root.Children.FirstOrDefault(n => n.DP.GetValue(Helper.InteractiveFactoryProperty, true) == this);
            if (areaParent.NotNull())
            {
                // The drawn node is detached from its parent, or from the root when it has none,
                // so it does not stay in the scene.
                if (areaParent.Parent.NotNull())
                {
                    areaParent.Parent.Children.Remove(areaParent);
                }
                else
                {
                    ProjectViewModel.SceneEditor.SceneManager.Root.Children.Remove(areaParent);
                }

                // Only the first child is read. A missing geometry node, geometry or bounding box
                // falls through to the null result.
                var geometryNode = areaParent.Children.FirstOrDefault() as IGeometryNode<Vector3>;
                var boundingBox = geometryNode?.Geometry?.BoundingBox;
                if (boundingBox.NotNull())
                {
                    // The global transformation is passed by ref, so CreateGeometry can rewrite it
                    // before it becomes the area transformation.
                    var transformation = geometryNode.GlobalTransformation.ToMatrixD3();
                    var result = CreateGeometry(geometryNode.Geometry as IGeometry, ref transformation);
                    areaTransformation = transformation;

                    return result;
                }
            }

            // The null pair tells Factory.CreateNode that nothing was drawn.
            areaTransformation = null;
            return null;
        }

        #endregion Methods

        #region Events

        /// <summary>
        /// An async void event handler, so everything after the await runs later, outside the
        /// PropertyChanged call.
        /// </summary>
        private async void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the IsEnabled property matters; disabling marks the end of drawing.
            if (e.PropertyName == "IsEnabled")
            {
                var factory = sender as ISceneNodeFactory<Vector3>;
                if (!factory.IsEnabled)
                {
                    // Unsubscribing here means each activation triggers a single hand-off.
                    factory.PropertyChanged -= OnFactoryPropertyChanged;
                    // Pops the delegate pushed in DoActivate and returns the editor factory to its
                    // earlier behaviour.
                    factory.AddNodeToEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue<
                        Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveFactory.Factory.AddNodeToEditor");

                    // A local copy is kept because the property is cleared next while the command
                    // below still needs it.
                    var projectViewModel = ProjectViewModel;
                    ProjectViewModel = null;

                    // With a running WPF application, the short delay yields before the command
                    // runs. Without one, execution continues synchronously.
                    if (Application.Current.NotNull())
                    {
                        await Task.Delay(1);
                    }

                    // The command parameter pairs this factory with the value 1.
                    var param = Tuple.Create<Area.Factories.Factory, int>(this, 1);
                    projectViewModel.ExecuteCommand("AddArea", param);
                }
            }
        }

        #endregion Events
    }
}
