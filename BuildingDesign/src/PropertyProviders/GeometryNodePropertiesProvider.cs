using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;
using IGeometryNode = LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode;
using LorsaRa.Common;
using SubProperty = LorsaRa.Common.PropertyDefinitions.SubProperty;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.PropertyProviders
{
    /// <summary>
    /// The geometry node property provider for the BuildingDesignSampleApp.
    /// </summary>
    public class GeometryNodePropertiesProvider : PropertyProvider, IProviderWithNumberFormatSupport
    {
        #region construction/termination
        /// <summary>
        /// Initializes a <see cref="GeometryNodePropertiesProvider"/>.
        /// </summary>
        public GeometryNodePropertiesProvider() {
            // The geometry property is only used to group sub-properties; the material one is
            // listed directly.
            _geometryProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IGeometryNode>("Geometry", false, true, new ResourceValue<string>("Geometry"));
            _materialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IGeometryNode>("Material", true, false, new ResourceValue<string>("Material"));
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(_materialProperty.Metadata, new ResourceValue<string>("Material"), null, null); //puts the material outside of the geometry group
            InitHalfSize3Properties();
        }
        #endregion

        #region IProviderWithNumberFormatSupport Members
        /// <summary>
        /// Sets the current number format used to visualize the resources.
        /// </summary>
        /// <param name="numberFormat">The number format to set.</param>
        /// <remarks>Number formats are standard .NET number formats. The .NET documentation describes them.</remarks>
        public virtual void SetNumberFormat(string numberFormat) {
            // Only the half-size sizes get the format; other sub-properties keep theirs.
            foreach (IProperty halfSize3Property in _halfSize3Properties) {                
                Metadata.NumberFormat[halfSize3Property.Metadata] = numberFormat;
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// The geometry property.
        /// </summary>
        protected IProperty GeometryProperty
        {
            get { return _geometryProperty; }
        }

        /// <summary>
        /// The material property.
        /// </summary>
        protected IProperty MaterialProperty
        {
            get { return _materialProperty; }
        }
        #endregion
        #region methods

        #region base class overriding
        protected override bool DoIsValid(object item) {
            IGeometryNode geometry = item as IGeometryNode;
            // Generated geometry is not editable and gets no properties.
            if (TypeHelper.IsNull(geometry) || geometry.IsGenerated()) { 
                return false;
            }
            string semantic = geometry.Semantic();
            return semantic == "Object" || semantic == "BuildingGeometry" || semantic == "RoomObject" ||
                   semantic == "RoomCutout" || semantic == "AddedPart" || semantic == "RemovedPart";
        }

        protected override void DoPropertiesOf(object item, List<IProperty> properties) {
            IGeometryNode geometryNode = item as IGeometryNode;

            AddGeometryProperties(geometryNode, properties);

            // Do not add material properties to RoomObjectNode and RoomCutoutNode as they do not have a material.
            string semantic = geometryNode.Semantic();
            if (semantic != "RoomObject" &&
                semantic != "RoomCutout") {
                AddMaterialProperties(geometryNode, properties);
            }
        }

        /// <summary>
        /// Adds the geometry specific properties to the item specific list of properties.
        /// </summary>
        /// <param name="geometryNode">The geometry node instance for which the properties will be added.</param>
        /// <param name="properties">The item specific list where the properties will be added.</param>
        protected virtual void AddGeometryProperties(IGeometryNode geometryNode, List<IProperty> properties) {
            // Geometry that exposes no available properties adds nothing.
            IHaveAvailableProperties propertyProvider = geometryNode.Geometry as IHaveAvailableProperties;
            if (propertyProvider != null) {
                // Box-like half-size geometry gets the three fixed size entries instead of its own
                // sub-properties, so naming and formatting stay under this provider's control.
                if (propertyProvider is IGeometryWithHalfSize3) {
                    properties.AddRange(_halfSize3Properties);
                } else {
                    IEnumerable<IProperty> subProperties = GeometryProperty.SubPropertiesToGroup(propertyProvider);
                    properties.AddRange(subProperties);
                }
            }
        }

        /// <summary>
        /// Adds the material specific properties to the item specific list of properties.
        /// </summary>
        /// <param name="geometryNode">The geometry node instance for which the properties will be added.</param>
        /// <param name="properties">The item specific list where the properties will be added.</param>
        protected virtual void AddMaterialProperties(IGeometryNode geometryNode, List<IProperty> properties) {
            properties.Add(MaterialProperty);
        }
        #endregion

        #region properties initialization
        private void InitHalfSize3Properties() {
            // Variable names do not match the sizes: this one holds the width and is relabelled
            // "Length", the depth one is relabelled "Width", the height keeps its own name.
            var sweepProperty = GeometryProperty.SubProperty(new HalfSize3WidthProperty());
            var triangleProperty = GeometryProperty.SubProperty(new HalfSize3HeightProperty());
            var circleProperty = GeometryProperty.SubProperty(new HalfSize3DepthProperty());
            var groupRV = new ResourceValue<string>("Geometry");
            ((IMetadataKey<string, object>)Metadata.RowGroup).SetValue(sweepProperty.Metadata, groupRV, null, null);
            ((IMetadataKey<string, object>)Metadata.RowGroup).SetValue(triangleProperty.Metadata, groupRV, null, null);
            ((IMetadataKey<string, object>)Metadata.RowGroup).SetValue(circleProperty.Metadata, groupRV, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(sweepProperty.Metadata, groupRV, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(triangleProperty.Metadata, groupRV, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(circleProperty.Metadata, groupRV, null, null);
            Metadata.Name.SetValue(sweepProperty.Metadata, new ResourceValue<string>("Length"), null, null);
            Metadata.Name.SetValue(circleProperty.Metadata, new ResourceValue<string>("Width"), null, null);
            // Display order is length, width, height.
            _halfSize3Properties = new SubProperty[] {sweepProperty, circleProperty, triangleProperty};
        }
        #endregion

        #endregion
        #region fields
        private IProperty[] _halfSize3Properties;
        private IProperty _geometryProperty;
        private IProperty _materialProperty;
        #endregion
    }
}
