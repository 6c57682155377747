/*
 * Read-only pairing of a project with an array of scene nodes. The array reference is kept as
 * passed, so changes the caller makes to its elements stay visible through SceneNodes.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Math.LinearAlgebra;
    using LorsaRa.Modelling.Scene.Nodes;

    public class ClipboardData {
        private Project _project;
        private ISceneNode<Vector3>[] _sceneNodes;

        public ClipboardData(Project project, ISceneNode<Vector3>[] sceneNodes) {
            _project = project;
            _sceneNodes = sceneNodes;
        }

        public Project Project {
            get {
                return _project;
            }
        }

        public ISceneNode<Vector3>[] SceneNodes {
            get {
                return _sceneNodes;
            }
        }
    }
}
