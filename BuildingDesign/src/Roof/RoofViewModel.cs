/*
 * Backs the roof editor for either a free-standing roof node or a room's roof, keeping the edited
 * Roof model, the chosen roof factory and a maximum-height limit in step. Picking a RoofFactory
 * creates a fresh roof, which OnModelChanged writes back to the room or node. LimitRoofHeight
 * changes reach the roof's MaxHeight inside a transaction on the project's action stack, and angle
 * edits above 90° switch the limit on. Hovering an edge row draws a highlighted line over that
 * edge, and Clear removes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using BuildingDesign.Room;

namespace BuildingDesign.Roof
{
    public class RoofViewModel : SimpleViewModelBase<Roof>
    {
        /// <summary>
        /// Static list of the four edge columns shown for each roof edge; every view model instance
        /// shares this one collection.
        /// </summary>
        public static readonly ObservableCollectionEx<IProperty> EdgeDataProperties = new ObservableCollectionEx<IProperty>()
        {
            PolygonRoof.EdgeData.AngleProperty,
            PolygonRoof.EdgeData.HorizontalOffsetProperty,
            PolygonRoof.EdgeData.VerticalOffsetProperty,
            PolygonRoof.EdgeData.HeightProperty
        };

        /// <summary>
        /// Positive infinity means no limit. The constructors start from it, so an unlimited roof
        /// leaves the value unchanged during initialisation.
        /// </summary>
        private double _roofMaxHeight;
        private bool _limitRoofHeight;
        private Room.Room _room;
        private RoofNode _roofNode;
        private IFactory _roofFactory;
        /// <summary>
        /// Line drawn over the hovered roof edge. It is created once and added to the scene root,
        /// then only its endpoints move until RemoveHighlightedNode detaches it.
        /// </summary>
        private GeometryNode<Line> _highlightedNode; 

        private ProjectViewModel _projectViewModel;

        public RoofViewModel(ProjectViewModel projectViewModel, RoofNode roofNode)
            : base(roofNode.Roof)
        {
            // The project view model is stored before any setter runs, because the LimitRoofHeight
            // handling opens a transaction on its action stack.
            ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
            _projectViewModel = projectViewModel;
            _roofMaxHeight = double.PositiveInfinity;
            _roofNode = roofNode;
            // Without notification the existing roof is kept, because a notified RoofFactory
            // change would replace Model with a newly created roof. Only a missing model gets a
            // new roof from the first factory.
            SetRoofFactoryFromModel(false);
            InitFromRoofNode();
            NodePropertiesViewModel = new ObjectPropertiesViewModel()
            {
                Model = roofNode,
                Properties = projectViewModel.GetProperties(roofNode),
            };
        }

        /// <summary>
        /// Room variant: no NodePropertiesViewModel is built, so that property stays null when
        /// editing a room's roof.
        /// </summary>
        public RoofViewModel(ProjectViewModel projectViewModel, Room.Room room)
            : base(room.Roof)
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
             _projectViewModel = projectViewModel;
            _roofMaxHeight = double.PositiveInfinity;
            _room = room;
            SetRoofFactoryFromModel(false);
            InitFromRoom();
        }

        #region Public properties

        public RoofNode RoofNode
        {
            get { return _roofNode; }
            set
            {
                SetValue("RoofNode", _roofNode != value, value, ref _roofNode);
            }
        }

        public Room.Room Room
        {
            get { return _room; }
            set
            {
                SetValue("Room", _room != value, value, ref _room);
            }
        }

        public bool LimitRoofHeight
        {
            get { return _limitRoofHeight; }
            set
            {
                SetValue("LimitRoofHeight", _limitRoofHeight != value, value, ref _limitRoofHeight);
            }
        }

        public double RoofMaxHeight
        {
            get { return _roofMaxHeight; }
            set
            {
                SetValue("RoofMaxHeight", _roofMaxHeight != value, value, ref _roofMaxHeight);
            }
        }

        /// <summary>
        /// Factories registered for Roof. SetRoofFactoryFromModel matches them to the model by
        /// comparing each Description with the model's runtime type name.
        /// </summary>
        public IEnumerable<IFactory> AvailableRoofFactories { get => FactoryProvider.Instance.FactoriesFor(typeof(Roof)); }

        public IFactory RoofFactory
        {
            get { return _roofFactory; }
            set
            {
                SetValue("RoofFactory", _roofFactory != value, value, ref _roofFactory);
            }
        }

        public ObjectPropertiesViewModel NodePropertiesViewModel { get; }

        #endregion

        /// <summary>
        /// The highlight is removed first because removing it needs the project view model, which
        /// is cleared right after.
        /// </summary>
        public override void Clear()
        {
            RemoveHighlightedNode();
            base.Clear();
            _projectViewModel = null;
            Model = null;
        }

        /// <summary>
        /// A roof node's offset comes from Roof.GetHeightOffset and a room's from its geometry
        /// height; with neither, the offset is 0.
        /// </summary>
        public double GetHeightOffset()
        {
            if (RoofNode != null)
            {
                return Roof.GetHeightOffset(RoofNode);
            }

            if (Room != null)
            {
                return Room.Geometry.Height;
            }

            return 0d;
        }

        /// <summary>
        /// Finds the edge's position in the roof's EdgesData and highlights the base-polygon
        /// segment at the same index, so the i-th edge data pairs with the i-th segment. Unknown
        /// edges, or a segment count that differs from the edge count, leave the highlight as it
        /// is.
        /// </summary>
        public void HighliteEdge(PolygonRoof.EdgeData edgeData)
        {
            if (edgeData == null || _projectViewModel == null)
            {
                return;
            }

            Polygon polygon = null;
            ITransformation<Vector3, double> transformation = null;
            PolygonRoof polygonRoof = null;
            // With a room, the room's own roof and global transformation are used and its base
            // polygon is flipped; otherwise the roof node's base node supplies both.
            if (Room != null)
            {
                polygonRoof = Room.Roof as PolygonRoof;
                transformation = Room.GlobalTransformation;
                polygon = Roof.BasePolygon(Roof.BaseGeometry(Room));
                polygon?.Flip();
            }
            else
            {
                IGeometryNode baseNode = RoofNode.BaseNode;
                polygonRoof = RoofNode.Roof as PolygonRoof;
                transformation = baseNode.GlobalTransformation;
                polygon = Roof.BasePolygon(Roof.BaseGeometry(baseNode));
            }
            
            if (polygonRoof == null || polygon == null)
            {
                return;
            }

            NotifyChangeList<PolygonRoof.EdgeData> allEdgesData = polygonRoof.EdgesData;
            int edgeIndex = allEdgesData.IndexOf(edgeData);
            if (edgeIndex < 0)
            {
                return;
            }
            var allTuples = polygon.TupleSegments;
            if (allTuples.Length != allEdgesData.Count)
            {
                return;
            }

            var tuple = allTuples[edgeIndex];
            // The line's transformation is set only when the line is first created, so later
            // highlights keep the transformation from that moment.
            if (_highlightedNode == null)
            {
                _highlightedNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D<Line>(
                      new Line(tuple.Point1, tuple.Point2),
                      BuildingDesign.Project.Helper.CreateHighlightedCurveMaterial());
                _highlightedNode.Transformation = transformation;
                _projectViewModel.SceneEditor.SceneManager.Root.Children.Add(_highlightedNode);
            }
            else
            {
                _highlightedNode.Geometry.Start = tuple.Point1;
                _highlightedNode.Geometry.End = tuple.Point2;
            }
        }
        #region Command implementation

        protected override void InitCommands()
        {
            Commands.Add<MouseEventArgs>(OnRowHighlighted, null, "RowHighlighted");
            Commands.Add(RemoveHighlightedNode, null, "RemoveRowHighlight");
        }

        #endregion

        #region IViewModel<Roof>

        /// <summary>
        /// Runs after a new roof is assigned, for example by the RoofFactory branch. The factory is
        /// re-synced with notification and the roof is written to the room, or else to the roof
        /// node. Once the factory already matches the model, re-syncing changes nothing, which ends
        /// the cycle.
        /// </summary>
        protected override void OnModelChanged(Roof newValue, Roof oldValue)
        {
            base.OnModelChanged(newValue, oldValue);
            if (newValue != null)
            {
                SetRoofFactoryFromModel(true);
                if (Room != null)
                {
                    Room.Roof = Model;
                }
                else if (RoofNode != null)
                {
                    RoofNode.Roof = Model;
                }
            }
        }

        protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            // This handler only switches the limit on; once the limit is on, edits pass through
            // untouched.
            if (LimitRoofHeight)
            {
                return;
            }

            // Three level deep sub property changes with angle above 90°
            // => Set limit height to true
            SubPropertyChangedEventArgs subEventArgs;
            // The angle change arrives wrapped four times, and each level drops the first segment
            // of the path, from "Model.EdgesData.Item[Int32].Angle" down to the plain "Angle"
            // event that carries the new value. Every level must match or nothing happens.
            if (!((subEventArgs = e as SubPropertyChangedEventArgs).IsNull() ||
                subEventArgs.PropertyName != "Model.EdgesData.Item[Int32].Angle"))
            {
                SubPropertyChangedEventArgs subSubEventArgs;
                if (!((subSubEventArgs = subEventArgs.Arguments as SubPropertyChangedEventArgs).IsNull() ||
                subSubEventArgs.PropertyName != "EdgesData.Item[Int32].Angle"))
                {
                    SubPropertyChangedEventArgs subSubSubEventArgs;
                    if (!((subSubSubEventArgs = subSubEventArgs.Arguments as SubPropertyChangedEventArgs).IsNull() ||
                    subSubSubEventArgs.PropertyName != "Item[Int32].Angle"))
                    {
                        LorsaRa.Common.Events.PropertyChangedEventArgs argumentEventArgs;
                        if (!((argumentEventArgs = subSubSubEventArgs.Arguments as LorsaRa.Common.Events.PropertyChangedEventArgs).IsNull() ||
                            argumentEventArgs.PropertyName != "Angle"))
                        {
                            // Angles are in radians: 100° is about 1.745, which is above π/2 ≈
                            // 1.571, so the limit switches on; exactly 90° does not.
                            if ((double)argumentEventArgs.NewValue > Math.PI / 2d)
                            {
                                LimitRoofHeight = true;
                            }
                        }
                    }
                }
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == "Room")
            {
                InitFromRoom();
            }
            else if (propertyName == "RoofNode")
            {
                InitFromRoofNode();
            }
            else if (propertyName == "LimitRoofHeight")
            {
                var roof = GetRoof(this);
                var height = GetHeightOffset();
                using (_projectViewModel.Model.ActionStack.BeginTransaction(Resources.LimitRoofHeight))
                {
                    if (LimitRoofHeight)
                    {
                        // Turning the limit on with no height set yet derives a default 1.5 above
                        // the roof node's base bounding-box MaxCorner.X2, or above GetHeightOffset
                        // for a room: an offset of 3 gives 4.5. The method returns early because
                        // assigning RoofMaxHeight leads to the RoofMaxHeight branch, which writes
                        // the value to the roof while the limit is on.
                        if (double.IsPositiveInfinity(RoofMaxHeight))
                        {
                            IBoundingBox<Vector3> bbox = RoofNode?.BaseNode.Geometry.BoundingBox;
                            if (bbox != null)
                            {
                                height = bbox.MaxCorner.X2;
                            }
                            RoofMaxHeight = height + 1.5;
                            return;
                        }

                        if (RoofNode == null)
                        {
                            if (roof != null)
                            {
                                roof.MaxHeight = this.RoofMaxHeight;
                            }
                        }
                        else
                        {
                            if (roof != null)
                            {
                                roof.MaxHeight = this.RoofMaxHeight;
                            }
                        }
                    }
                    else
                    {
                        // Turning the limit off restores an unlimited roof but keeps
                        // RoofMaxHeight, so switching it back on reuses the last value.
                        if (roof != null)
                        {
                            roof.MaxHeight = double.PositiveInfinity;
                        }
                    }
                }
            }
            else if (propertyName == "RoofMaxHeight")
            {
                var roof = GetRoof(this);
                // A new maximum reaches the roof only while the limit is on.
                if (roof != null && LimitRoofHeight)
                {
                    roof.MaxHeight = this.RoofMaxHeight;
                }
            }
            else if (propertyName == "RoofFactory")
            {
                // Choosing a factory replaces the roof with a new instance, which OnModelChanged
                // hands to the room or node; the current limit is then re-applied to the roof
                // found there.
                Model = RoofFactory?.CreateObject() as Roof;
                if (LimitRoofHeight)
                {
                    var roof = GetRoof(this);
                    if (roof != null)
                    {
                        roof.MaxHeight = this.RoofMaxHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the limit back from the node's roof: a finite MaxHeight turns LimitRoofHeight on,
        /// and infinity leaves it off.
        /// </summary>
        private void InitFromRoofNode()
        {
            if (RoofNode != null)
            {
                RoofMaxHeight = RoofNode.Roof.MaxHeight;
                LimitRoofHeight = !double.IsPositiveInfinity(RoofMaxHeight);
            }
        }

        private void InitFromRoom()
        {
            if (Room?.Roof != null)
            {
                RoofMaxHeight = Room.Roof.MaxHeight;
                LimitRoofHeight = !double.IsPositiveInfinity(RoofMaxHeight);
            }
        }

        #endregion

        private void OnRowHighlighted(MouseEventArgs e)
        {
            var originalSource = e.OriginalSource as System.Windows.DependencyObject;
            // Hover events may come from a child element of the row, so the nearest DataGridRow
            // ancestor is used. Rows whose data is not edge data highlight nothing.
            System.Windows.Controls.DataGridRow row = originalSource as System.Windows.Controls.DataGridRow ?? originalSource.FindParent<DataGridRow>();
            HighliteEdge(row?.DataContext as PolygonRoof.EdgeData);
        }

        private void RemoveHighlightedNode()
        {
            if (_highlightedNode != null)
            {
                _projectViewModel.SceneEditor.SceneManager.Root.Children.Remove(_highlightedNode);
                _highlightedNode = null;
            }
        }

        /// <summary>
        /// With notify, the factory goes through the property setter and can trigger roof creation;
        /// without it, only the field is set. A model type with no matching factory gives null.
        /// </summary>
        private void SetRoofFactoryFromModel(bool notify)
        {
            if (Model != null)
            {
                string roofName = Model.GetType().Name;
                var factory = AvailableRoofFactories.FirstOrDefault(f => f.Description == roofName);
                if (notify)
                {
                    RoofFactory = factory;
                }
                else
                {
                    _roofFactory = factory;
                }
                return;
            }
            RoofFactory = AvailableRoofFactories.FirstOrDefault();
        }

        /// <summary>
        /// The roof node wins over the room when both are set, the same order GetHeightOffset uses.
        /// </summary>
        private static Roof GetRoof(RoofViewModel viewModel)
        {
            if (viewModel.RoofNode != null)
            {
                return viewModel.RoofNode.Roof;
            }
            else if (viewModel.Room != null)
            {
                return viewModel.Room.Roof;
            }

            return null;
        }
    }
}
