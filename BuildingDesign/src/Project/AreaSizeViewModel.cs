/*
 * Publishes the extent of a room or area node as a Size3 Model. The Model is recomputed whenever
 * the Area property raises its change notification through DoOnPropertyChanged. A null Area gives
 * Size3.Zero.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Common.MVVM;
    using LorsaRa.Math.LinearAlgebra;
    using LorsaRa.Math.LinearAlgebra.Geometry;
    using LorsaRa.Modelling.Scene.Nodes;

    public class AreaSizeViewModel : SimpleViewModelBase<Size3> {

        private ISceneNode<Vector3> _area;

        public ISceneNode<Vector3> Area {
            get {
                return _area;
            }
            set {
                SetValue("Area", _area != value, value, ref _area, false);
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null) {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == "Area") {
                SetModelFromArea();
            }
        }

        protected override void InitCommands() {
        }

        private void SetModelFromArea() {
            if (Area == null) {
                Model = Size3.Zero;
                return;
            }

            // The room test comes first, so a node that counts as both is measured as a room.
            // Rooms use the global bounding box from the scene helper, and other areas use the
            // node's own BoundingBox. A node that is neither leaves Model unchanged.
            if (Helper.IsRoom(Area)) {
                var boundingBox = LorsaRa.Modelling.Scene.Nodes.Helper.GetGlobalBoundingBoxOfThisNode(Area);
                if (boundingBox != null) {
                    var size = boundingBox.Size;
                    Model = new Size3(size.X1, size.X2, size.X3);
                } else {
                    Model = Size3.Zero;
                }
            } else if (Helper.IsArea(Area)) {
                var boundingBox = ((IHaveBoundingRegion<Vector3>)Area)?.BoundingBox;
                if (boundingBox == null) {
                    Model = Size3.Zero;
                    return;
                }
                var size = boundingBox.Size;
                Model = new Size3(size.X1, size.X2, size.X3);
            }
        }

    }
}
