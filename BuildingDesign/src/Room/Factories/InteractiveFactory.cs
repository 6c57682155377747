/*
 * Room factories built on this base let the user draw a shape with another scene node factory and
 * then turn it into a room. DoActivate picks that drawing factory and pushes its AddNodeToEditor
 * callback onto the modelling helper under a fixed key. It also saves the current selection and
 * redirects drawn nodes to AddNodeToProject. When the drawing factory's IsEnabled turns false,
 * OnDisabled reverses each of those steps and restarts room creation on the project.
 * CreateRoomGeometry then finds the drawn node tagged with this factory, detaches it, and hands
 * its geometry to the subclass overload.
 */
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System;
using System.Linq;
using System.Threading.Tasks;
using BuildingDesign.Project;
using static LorsaRa.Math.LinearAlgebra.Helper;
using MatrixD3 = LorsaRa.Math.LinearAlgebra.MatrixD3;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Room.Factories
{
    public abstract class InteractiveFactory : Factory
    {
        /// <summary>
        /// Selection captured in DoActivate and put back in OnDisabled, so drawing with the other
        /// factory does not lose what the user had selected; it is null outside that span.
        /// </summary>
        private ISceneNode<Vector3>[] _selectedNodes;

        public InteractiveFactory(string name, string description = null) : base(name, description)
        {
        }

        /// <inheritdoc/>
        public override bool IsInteractive => true;

        /// <inheritdoc/>
        public override bool MoveByOthers => false;

        /// <inheritdoc/>
        public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
        {
            // A reparented node is moved by the inverse of the parent's global transformation, so
            // that its world placement survives the parent's transformation being applied on top;
            // with no parent transformation the node is left unchanged.
            if (!IsCADFactory)
            {
                var inverse = nodeParent.GlobalTransformation?.Inverse;
                if( inverse != null)
                    sceneNode.Transform(inverse);
            }
            else
            {
                // The CAD path always inverts the parent's matrix. It then clears the M42 entry
                // before applying it, so that one component of the inverse's translation is not
                // carried onto the node.
                var matrix = nodeParent.GlobalTransformation.ToMatrixD3();
                matrix.Invert();
                matrix.M42 = 0;
                sceneNode.Transform(matrix);
            }

            base.AddNodeToParent(nodeParent, sceneNode, index);
        }

        /// <inheritdoc/>
        protected override void DoActivate()
        {
            // The handler is removed before it is added so repeated activations leave a single
            // subscription.
            var factory = SelectGeometryFactory(ProjectViewModel.SceneEditor.SceneManager, ProjectViewModel.SceneEditor.Factories);
            factory.PropertyChanged -= OnFactoryPropertyChanged;
            factory.PropertyChanged += OnFactoryPropertyChanged;
            // The old callback is pushed before it is overwritten on the next lines; OnDisabled
            // pops it with the same key to restore it.
            ProjectViewModel.SceneEditor.ModellingHelper.PushValue("InteractiveFactory.Factory.AddNodeToEditor",factory.AddNodeToEditor);
            _selectedNodes = ProjectViewModel.SceneManager.SelectedNodes.ToArray();
            factory.AddNodeToEditor = AddNodeToProject;
            factory.IsEnabled = true;
        }

        /// <inheritdoc/>
        protected override ISceneNode<Vector3> CreateNode()
        {
            // ProjectViewModel is set to null in OnDisabled, so after that this yields no node.
            if (ProjectViewModel == null)
                return null;

            return base.CreateNode();
        }

        /// <summary>
        /// Runs the teardown in the reverse order of DoActivate. The project view model is copied
        /// to a local and the property cleared before the hand-off, so only the local reference
        /// reaches StartRoomFactory.
        /// </summary>
        protected virtual async void OnDisabled(ISceneNodeFactory<Vector3> factory)
        {
            ProjectViewModel.SceneManager.SelectedNodes.SetFrom(_selectedNodes);
            _selectedNodes = null;
            factory.PropertyChanged -= OnFactoryPropertyChanged;
            factory.AddNodeToEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveFactory.Factory.AddNodeToEditor");
            var current = ProjectViewModel;
            ProjectViewModel = null;

            // Under a running WPF application the one-millisecond await lets StartRoomFactory run
            // after the current property-change notification has returned; without an application
            // it runs synchronously.
            if (System.Windows.Application.Current != null)
                await Task.Delay(1);

            current.StartRoomFactory(this);
        }

        protected override ExtrudedGeometryVector CreateRoomGeometry(out ITransformation<Vector3, double> roomTransformation)
        {
            // The drawn node is found among the root's children by its InteractiveFactoryProperty
            // value being this instance. It is removed from the scene whether or not it yields
            // geometry.
            var node = ProjectViewModel.SceneEditor.SceneManager.Root.Children.FirstOrDefault(n => n.DP.GetValue(BuildingDesign.Helper.InteractiveFactoryProperty, true) == this);
            if (node != null)
            {
                if (node.Parent != null)
                    node.Parent.Children.Remove(node);
                else
                    ProjectViewModel.SceneEditor.SceneManager.Root.Children.Remove(node);

                // Only the first child is examined. If it is not a geometry node, both the
                // geometry and roomTransformation come back null.
                var geometryNode = node.Children.FirstOrDefault() as IGeometryNode<Vector3>;
                if (geometryNode != null)
                    return(CreateRoomGeometry(geometryNode.Geometry, geometryNode.GlobalTransformation, out roomTransformation));
            }

            roomTransformation = null;
            return null;
        }

        protected abstract ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories);

        protected abstract ExtrudedGeometryVector CreateRoomGeometry(IGeometry<Vector3> geometry, ITransformation<Vector3, double> transformation, out ITransformation<Vector3, double> roomTransformation);

        private void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of IsEnabled to false triggers teardown; enabling and other property
            // changes are ignored.
            if (e.PropertyName == nameof(ISceneNodeFactory<Vector3>.IsEnabled))
            {
                var factory = sender as ISceneNodeFactory<Vector3>;
                if (!factory.IsEnabled)
                    OnDisabled(factory);
            }
        }
    }
}
