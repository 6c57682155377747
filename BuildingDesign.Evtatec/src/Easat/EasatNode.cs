/*
 * Models an early streamer emission air terminal as a scene node whose geometry is an extruded
 * vector, links it to a catalogue Product, and derives a ProtectedSpace from both.
 * CreateInitialized builds a new node from an Ellipse(0.1) section extruded to the given height,
 * rotated about X, with its semantic, name and dark gray fill material set. The nested Activator
 * rebuilds a node from the Geometry and Material values and then restores Easat, matching what
 * Serialize writes. GetProtectedSpace needs geometry, an "Area" semantic ancestor and a set Easat,
 * and GrowBoundingBoxByThisNode uses it to widen bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Materials;
using LorsaRa.Common.Colors;
using BuildingDesign.Project;
using BuildingDesign.Evtatec.Properties;
using LorsaRa.Math.Properties;

namespace BuildingDesign.Evtatec.Easat
{
    public class EasatNode : GeometryNode<ExtrudedGeometryVector>
    {
        /// <summary>
        /// Construction uses only Geometry and Material; the Easat product is applied afterwards in
        /// FillProperties.
        /// </summary>
        public class Activator : GeometryNode<ExtrudedGeometryVector>.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new EasatNode(
                    (ExtrudedGeometryVector)data.GetPropertyValue("Geometry"),
                    data.GetPropertyValue<IMaterial<Vector3>>("Material", null)
                    );
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                // Base properties are filled first; the product is then written straight to the
                // field, so the Easat setter and its SetValue call are not used while loading.
                base.FillProperties(data, item);
                (item as EasatNode)._easat = data.GetPropertyValue<Product>("Easat");
                
            }
        }

        public static readonly IProperty EasatProperty;
        private Product _easat;

        static EasatNode()
        {
            IProperty property;
            EasatProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EasatNode>(nameof(Easat), true, false, new ResourceValue<string>("EarlyStreamerEmissionAirTerminal"));
            property.Meta(Metadata.Name, Properties.Resources.EarlyStreamerEmissionAirTerminal);
            // Besides naming Easat and grouping it under General, the geometry's height property
            // is grouped under Geometry for EasatNode.
            property.Meta(Metadata.Group, LorsaRa.Common.Properties.Resources.Group_General);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(ExtrudedGeometryVector.HeightProperty.Metadata, LorsaRa.Math.Properties.Resources.Geometry, typeof(EasatNode));
        }

        private EasatNode(double height)
            : base(new ExtrudedGeometryVector(new Ellipse(0.1), height))
        {
        }

        private EasatNode(ExtrudedGeometryVector geometry, IMaterial<Vector3> material)
            : base(geometry, material)
        {
        }

        public Product Easat
        {
            get => _easat;
            // The changed flag passed to SetValue is a reference comparison with the current
            // product.
            set => SetValue(nameof(Easat), value != _easat, value, ref _easat);
        }

        /// <summary>
        /// Appends EasatProperty to the inherited properties so the product is listed with the
        /// geometry and material.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(EasatProperty);

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // Written as a reference under "Easat", the same name FillProperties reads back.
            data.AddReferenceType(Easat, nameof(Easat));
        }

        public ProtectedSpace GetProtectedSpace()
        {
            if (Geometry.IsNull())
            {
                return null;
            }
            ISceneNode<Vector3> area = this.FindSemanticParent("Area");
            if (area.IsNull() || Easat == null)
            {
                return null;
            }
            // The rolling-sphere radius is read from the area, while the reduction comes from this
            // node and the advance time from the product; with no Easat set, no protected space exists.
            double rollingSphereRadiusProperty = area.Value(Helper.RollingSphereRadiusProperty);
            double height = Geometry.Height;
            // The node origin is mapped into global coordinates; with no global transformation it
            // stays at zero.
            Vector3 position = Vector3.Zero;
            if (GlobalTransformation != null) position = GlobalTransformation.TransformPoint(position);
            // The first argument is the global X2 of the origin plus the height: an origin at X2 =
            // 12 with height 2 gives 14.
            return new ProtectedSpace(position.X2 + height, rollingSphereRadiusProperty, Easat.Value(Helper.AdvanceTimeProperty), height, Value<bool>(Helper.ProtectedRadiusReductionProperty));
        }

        public override void GrowBoundingBoxByThisNode(ref Vector3 min, ref Vector3 max, ITransformation<Vector3, double> transformation)
        {
            base.GrowBoundingBoxByThisNode(ref min, ref max, transformation);
            // Recomputed on each call; when it is null, only the node's own bounds are grown.
            var protectedSpace = GetProtectedSpace();
            if (protectedSpace!=null)
                protectedSpace.GrowBoundingBox(ref min, ref max, transformation);
        }

        public static EasatNode CreateInitialized(double height)
        {
            EasatNode easat = new EasatNode(height);
            easat.SetSemantic(Helper.EasatSemantic);
            easat.Name = Properties.Resources.EarlyStreamerEmissionAirTerminal;
            easat.Material = new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(Colors.DarkGray), BuildingDesign.Project.Helper.DefaultMeshParameters);
            // The extrusion is turned by -π/2 about the X axis once, after creation, so the stored
            // geometry is already rotated.
            easat.Geometry.Transform(MatrixD3.Rotation(new Vector3(1.0, 0, 0), -Math.PI / 2));
            return easat;
        }
    }
}
