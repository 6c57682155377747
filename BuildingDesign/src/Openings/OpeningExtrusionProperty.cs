/*
 * Exposes the height of an extruded geometry node as an editable lining-thickness property. Reads
 * and writes go through the Geometry.Height sub-property path, either on the node itself or on a
 * scene node factory's Template. This lets the same property be edited on placed nodes and on
 * templates.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;

namespace BuildingDesign.Openings
{
    public class OpeningExtrusionProperty : Property
    {
        private IProperty _property;

        public OpeningExtrusionProperty() : base("OpeningExtrusion", null, typeof(ISceneNode<Vector3>), new MetadataCollection())
        {
            LorsaRa.Common.Metadata.Name.SetValue(Metadata, new ResourceValue<string>("LiningThickness"));
            // Unit and display unit are copied from ExtrudedGeometryVector.HeightProperty, so this
            // value is shown in the same unit as the height it wraps.
            LorsaRa.Common.Metadata.Quality[Metadata] = LorsaRa.Common.Metadata.Quality[ExtrudedGeometryVector.HeightProperty.Metadata];
            LorsaRa.Common.Metadata.DisplayQuality[Metadata] = LorsaRa.Common.Metadata.DisplayQuality[ExtrudedGeometryVector.HeightProperty.Metadata];
            LorsaRa.Common.Metadata.NumberFormat[Metadata] = "F1";
            // Sub-property path from the node's Geometry to its Height, used for both reading and
            // writing.
            _property = LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(GeometryNode<ExtrudedGeometryVector, Vector3>.GeometryProperty, ExtrudedGeometryVector.HeightProperty);
        }

        protected override object GetDefaultValue(object owner)
        {
            return 0.0;
        }

        protected override bool GetIsReadOnly(object owner)
        {
            return false;
        }

        protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
        {
            if (owner is GeometryNode<ExtrudedGeometryVector, Vector3>)
            {
                value = _property[owner];
                return true;
            }
            else if (owner is SceneNodeFactory<Vector3> factory)
            {
                // For a factory, the template's height is read, so changes affect nodes created
                // from the template later.
                value = _property[factory.Template];
                return true;
            }
            // Any other owner gives 0 and a false result.
            value = 0d;
            return false;
        }

        protected override Type GetValueType(object owner)
        {
            return typeof(double);
        }

        /// <summary>
        /// Owners that are neither a matching node nor a factory are ignored and nothing is
        /// written.
        /// </summary>
        protected override void SetValue(object owner, object value)
        {
            if (owner is GeometryNode<ExtrudedGeometryVector, Vector3>)
            {
                _property[owner] = value;
            }
            else if (owner is SceneNodeFactory<Vector3> factory)
            {
                _property[factory.Template] = value;
            }
        }
    }
}
