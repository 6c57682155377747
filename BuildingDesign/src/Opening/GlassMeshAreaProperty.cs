/*
 * A read-only computed property on DynamicProperties that reports an opening's glass area in
 * square meters. GetValue first reads the glass mesh stored under Helper.OpeningGlassMeshProperty
 * and uses its area if the mesh implements IArea. Otherwise, for an owner that is also a geometry
 * node with extruded geometry, it multiplies the base area by the node's
 * ConstructionReductionFactor. ShouldUpdateItemPropertyValue tells the property system which
 * change events should trigger a recomputation.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using static LorsaRa.Common.Qualities.SI.Derived;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using System;

namespace BuildingDesign.Opening
{
    public class GlassMeshAreaProperty : Property
    {
        /// <summary>
        /// Created the first time the fallback path needs it and reused after that.
        /// </summary>
        private DynamicProperty _constructionReductionFactorProperty;
        public GlassMeshAreaProperty() : base("GlassMeshArea", null, typeof(DynamicProperties), new MetadataCollection())
        {

            LorsaRa.Common.Metadata.Name.SetValue(Metadata, new ResourceValue<string>("OpeningGlassArea"));
            LorsaRa.Common.Metadata.Group[Metadata] = new ResourceValue<string>("Geometry");
            LorsaRa.Common.Metadata.Quality[Metadata] = SquareMeter;
            LorsaRa.Common.Metadata.IsReadOnly[Metadata] = true;
        }

        /// <summary>
        /// Recompute when the frame or reduction factor changes, or when a sub-property changes
        /// under Geometry or one named Base, since the area depends on all of these.
        /// </summary>
        public override bool ShouldUpdateItemPropertyValue(EventArgs e)
        {
            var name = e.SinglePropertyName();
            if(name == "OpeningFrame"
                || name == "ConstructionReductionFactor")
                return true;

            switch (e)
            {
                case SubPropertyChangedEventArgs subPropertyChange:
                    if (subPropertyChange.ParentPropertyName == "Geometry" || subPropertyChange.PropertyName == "Base")
                        return true;
                    break;                        

            }

            return base.ShouldUpdateItemPropertyValue(e);
        }

        protected override object GetDefaultValue(object owner)
        {
            return 0.0;
        }

        protected override bool GetIsReadOnly(object owner)
        {
            return true;
        }

        protected override Type GetOwnerType()
        {
            return typeof(DynamicProperties);
        }

        protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
        {
            var dp = owner as DynamicProperties;
            if (dp == null)
            {
                value = 0.0;
                return false;
            }

            // A mesh that does not implement IArea, including a missing one, falls through to the
            // extruded-base estimate.
            var mesh = dp.Value<IMesh<Vector3>>(Helper.OpeningGlassMeshProperty);
            if(mesh is IArea area)
            {
                value = area.Area;
                return true;
            }
            else
            {
                // The owner must be both DynamicProperties and an IGeometryNode whose Geometry is
                // an ExtrudedGeometryVector. Example: a base area of 2.0 with a factor of 0.8
                // gives 1.6.
                var extruded = ((owner as IGeometryNode)?.Geometry as ExtrudedGeometryVector)?.Base;
                if (extruded != null)
                {
                    if(_constructionReductionFactorProperty == null)
                        _constructionReductionFactorProperty = DynamicProperty.FromName("ConstructionReductionFactor", typeof(DynamicProperties), false, true);
                    value = extruded.Area * (owner as IGeometryNode).DP.Value<double>(_constructionReductionFactorProperty);
                    return true;
                }

                // No usable source gives 0 and a false result.
                value = 0d;
            }

            return false;
        }

        protected override Type GetValueType(object owner)
        {
            return typeof(double);
        }

        protected override void SetValue(object owner, object value)
        {
            // Writing is rejected because the value is always derived.
            throw new NotSupportedException();
        }
    }
}
