/*
 * Drives the wizard page where the user sets the floor, ceiling and wall materials of the new room
 * and edits room properties from the groups that plugins require. It listens for Node changes on
 * the parent wizard data. When a Room arrives, it subscribes to that room, reads its starting
 * materials from the first direct Wall, Ceiling and Floor children, and drops the cached property
 * list. The list is built lazily and rebuilt whenever the room raises a property change, and a
 * change notification goes out only when the rebuilt list differs. Setting a material writes it
 * onto the matching children in DoOnPropertyChanged, and Clear detaches both event subscriptions.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BuildingDesign.Room.Wizard
{
    using PropertyChangedEventArgs = LorsaRa.Common.Events.PropertyChangedEventArgs;

    /// <summary>
    /// Provides data page that is used to configure dynamic properties of the node
    /// </summary>
    public class DynamicPropertiesPageData : SimpleWizardSubDataBase<Data>
    {
        /// <summary>
        /// Defines floor material property of the data
        /// </summary>
        public static readonly IProperty FloorMaterialProperty;

        /// <summary>
        /// Defines ceiling material property of the data
        /// </summary>
        public static readonly IProperty CeilingMaterialProperty;

        /// <summary>
        /// Defines walls material property of the data
        /// </summary>
        public static readonly IProperty WallsMaterialProperty;

        /// <summary>
        /// An empty list means the cache is not built yet; it is emptied on node change and in
        /// Clear and rebuilt on the next read of AvailableProperties.
        /// </summary>
        private List<IProperty> _availableProperties;
        /// <summary>
        /// These hold the current material choices and become null when the matching room child is
        /// missing or its material is not an IlluminationMaterial.
        /// </summary>
        private IlluminationMaterial _floorMaterial;
        private IlluminationMaterial _ceilingMaterial;
        private IlluminationMaterial _wallsMaterial;

        static DynamicPropertiesPageData()
        {
            IProperty floorMaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DynamicPropertiesPageData>(nameof(FloorMaterial), true);
            FloorMaterialProperty = floorMaterialProperty;
            // Each material property gets its own group (Floor, Ceiling, Walls) under the same
            // Material label, so the three appear as separate sections.
            Metadata.Group[floorMaterialProperty.Metadata] = Resources.Floor;
            Metadata.Name[floorMaterialProperty.Metadata] = LorsaRa.Modelling.Properties.Resources.Material;
            IProperty ceilingMaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DynamicPropertiesPageData>(nameof(CeilingMaterial), true);
            CeilingMaterialProperty = ceilingMaterialProperty;
            Metadata.Group[ceilingMaterialProperty.Metadata] = Resources.Ceiling;
            Metadata.Name[ceilingMaterialProperty.Metadata] = LorsaRa.Modelling.Properties.Resources.Material;
            IProperty wallsMaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DynamicPropertiesPageData>(nameof(WallsMaterial), true);
            WallsMaterialProperty = wallsMaterialProperty;
            Metadata.Group[wallsMaterialProperty.Metadata] = Resources.Walls;
            Metadata.Name[wallsMaterialProperty.Metadata] = LorsaRa.Modelling.Properties.Resources.Material;
        }

        /// <summary>
        /// Initialize new instance of the <see cref="DynamicPropertiesPageData"/> type and initialize its fields with provided argument
        /// </summary>
        /// <param name="parentData">Parent wizard data</param>
        public DynamicPropertiesPageData(Data parentData) : base(parentData)
        {
            // Attached for the page's lifetime and removed only in Clear.
            parentData.PropertyChanged += OnParentDataPropertyChanged;
            _availableProperties = new List<IProperty>();
        }

        /// <summary>
        /// Gets or sets the floor material for the data
        /// </summary>
        public IlluminationMaterial FloorMaterial
        {
            get => _floorMaterial;
            set
            {
                // The new value is compared with != before the change is recorded.
                SetValue(nameof(FloorMaterial), value != _floorMaterial, value, ref _floorMaterial);
            }
        }

        /// <summary>
        /// Gets or sets the ceiling material for the data
        /// </summary>
        public IlluminationMaterial CeilingMaterial
        {
            get => _ceilingMaterial;
            set
            {
                SetValue(nameof(CeilingMaterial), value != _ceilingMaterial, value, ref _ceilingMaterial);
            }
        }

        /// <summary>
        /// Gets or sets the walls material for the data
        /// </summary>
        public IlluminationMaterial WallsMaterial
        {
            get => _wallsMaterial;
            set
            {
                SetValue(nameof(WallsMaterial), value != _wallsMaterial, value, ref _wallsMaterial);
            }
        }

        /// <summary>
        /// Gets the collection of available properties of the data
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // With no node, or with nothing added, the list stays empty and the build is
                // attempted again on every read.
                if (_availableProperties.Count == 0)
                {
                    InitAvailableProperties(_availableProperties);
                }
                return _availableProperties;
            }
        }

        /// <summary>
        /// Clears view model from cached data
        /// </summary>
        public override void Clear()
        {
            // Both handlers are detached before base clearing, so a cleared page stops reacting to
            // the wizard and to the room.
            if (ParentData != null)
            {
                ParentData.PropertyChanged -= OnParentDataPropertyChanged;
                ISceneNode<Vector3> node = ParentData.Node;
                if (node != null)
                    node.PropertyChanged -= OnParentDataNodePropertyChanged;
            }
            base.Clear();
            _availableProperties.Clear();
        }

        private void InitAvailableProperties(IList<IProperty> properties)
        {
            ISceneNode<Vector3> node = ParentData?.Node;
            if (node != null)
            {
                IEnumerable<IProperty> nodeProperties = node.AvailableProperties;
                if (!nodeProperties.IsNullOrEmpty())
                {
                    // The outer loop runs over the required groups, so properties are ordered by
                    // group first and then by node order. For example, groups ["X","Y"] with node
                    // properties p1(Y), p2(X), p3(X) give p2, p3, p1, followed by the three
                    // material properties.
                    foreach (string requiredGroup in ParentData.RequiredRoomAditionalPropertyGroups)
                    {
                        foreach (var property in nodeProperties)
                        {
                            string group = Metadata.GetGroupText(property, node);
                            if (requiredGroup == group)
                            {
                                // The property is wrapped as a path from this page through the
                                // parent data's Node, so edits reach the room's own value.
                                properties.Add(ParentDataProperty.SubProperty(Data.NodeIProperty.SubProperty(property)));
                            }
                        }
                    }
                }
                // The material entries are added only when a node exists, after any group
                // properties, in the order ceiling, walls, floor.
                properties.Add(CeilingMaterialProperty);
                properties.Add(WallsMaterialProperty);
                properties.Add(FloorMaterialProperty);
            }
        }

        private void OnParentDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.SinglePropertyName() == nameof(Data.Node))
            {
                // The room subscription moves from the old node to the new one; a node that is not
                // a Room yields null here and is skipped.
                Room oldValue = (e as PropertyChangedEventArgs).OldValue as Room;
                if (oldValue != null)
                    oldValue.PropertyChanged -= OnParentDataNodePropertyChanged;
                Room newValue = (e as PropertyChangedEventArgs).NewValue as Room;
                if (newValue != null)
                {
                    newValue.PropertyChanged += OnParentDataNodePropertyChanged;
                    // Each material comes from the first direct child with that semantic and goes
                    // through the setters, so the usual change handling runs.
                    WallsMaterial = (BuildingDesign.Project.Helper.FirstOrDefaultDirectSemanticChild(newValue, "Wall") as IGeometryNode<Vector3>)?.Material as IlluminationMaterial;
                    CeilingMaterial = (BuildingDesign.Project.Helper.FirstOrDefaultDirectSemanticChild(newValue, "Ceiling") as IGeometryNode<Vector3>)?.Material as IlluminationMaterial;
                    FloorMaterial = (BuildingDesign.Project.Helper.FirstOrDefaultDirectSemanticChild(newValue, "Floor") as IGeometryNode<Vector3>)?.Material as IlluminationMaterial;
                }
                // The cache is dropped so the next read builds the list for the new room.
                _availableProperties.Clear();
            }
        }

        private void OnParentDataNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The list is rebuilt into a new list and compared element by element; it is replaced
            // and announced only when it differs, so room changes that leave the list unchanged
            // raise no notification.
            List<IProperty> newProperties = new List<IProperty>(_availableProperties.Count);
            InitAvailableProperties(newProperties);
            if (!newProperties.SequenceEqual(_availableProperties))
            {
                _availableProperties = newProperties;
                OnPropertyChanged("AvailableProperties");
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            // After base handling, a material change is written onto the room: walls through
            // room.Walls, floors and ceilings through their direct semantic children that are
            // geometry nodes. Other property names change nothing here.
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(WallsMaterial))
            {
                Room room = ParentData?.Node as Room;
                foreach (IGeometryNode<Vector3> wall in room.Walls)
                {
                    // Every wall is assigned the same material reference held by this page.
                    wall.Material = WallsMaterial;
                }
            }
            else if (propertyName == nameof(FloorMaterial))
            {
                Room room = ParentData?.Node as Room;
                foreach (IGeometryNode<Vector3> floor in BuildingDesign.Project.Helper.FindDirectSemanticChildren(room, "Floor").OfType<IGeometryNode<Vector3>>())
                {
                    floor.Material = FloorMaterial;
                }
            }
            else if (propertyName == nameof(CeilingMaterial))
            {
                Room room = ParentData?.Node as Room;
                foreach (IGeometryNode<Vector3> ceiling in BuildingDesign.Project.Helper.FindDirectSemanticChildren(room, "Ceiling").OfType<IGeometryNode<Vector3>>())
                {
                    ceiling.Material = CeilingMaterial;
                }
            }
        }
    }
}
