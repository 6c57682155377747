/*
 * Models a lamp product with three numeric lighting values: luminous flux, color temperature and
 * color rendering index. A static constructor registers a read-only property descriptor for each
 * value, and AvailableProperties appends these descriptors to the base list. The values round-trip
 * through Serialize and the nested Activator. Serialize writes them by property name after the
 * base data. The Activator creates an empty Lamp, then fills the base fields and reads the same
 * names back.
 */
#nullable disable
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.XML;
using System.Collections.Generic;

namespace LorsaRa.Products.Electrical;

public class Lamp : SimpleProduct
{
    public class Activator : SimpleProduct.Activator
    {
        public override global::System.Object CreateObject(IDeserializationData data)
        {
            return new Lamp();
        }
        public override void FillProperties(IDeserializationData data, global::System.Object item)
        {
            // Each value is unboxed straight to double, so it must have been stored as a double
            // under exactly the names that Serialize writes.
            base.FillProperties(data, item);
            (item as Lamp)._luminousFlux = (double)data.GetPropertyValue("LuminousFlux");
            (item as Lamp)._colorRenderingIndex = (double)data.GetPropertyValue("ColorRenderingIndex");
            (item as Lamp)._colorTemperature = (double)data.GetPropertyValue("ColorTemperature");
        }
    }

    #region Properties

    public static readonly IProperty LuminousFluxProperty;
    public static readonly IProperty ColorTemperatureProperty;
    public static readonly IProperty ColorRenderingIndexProperty;

    static Lamp()
    {
        // One resource instance is shared so that all three properties land in the same technical
        // group.
        var resource = new ResourceValue<string>("Group_Technical");

        var prop = LuminousFluxProperty =
            LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Lamp>(
                nameof(LuminousFlux),
                new ResourceValue<string>("LuminousFlux_Name"),
                metadata: null);

        // Flux gets only a quality of lumens. Color temperature below sets both quality and
        // display quality to kelvin, and the rendering index gets no unit at all.
        Metadata.Quality[prop.Metadata] = Derived.Lumen;
        ((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, resource, null, null);

        prop = ColorTemperatureProperty =
            LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Lamp>(
                nameof(ColorTemperature),
                new ResourceValue<string>("ColorTemperature"),
                metadata: null);

        Metadata.Quality[prop.Metadata] = Base.Kelvin;
        Metadata.DisplayQuality[prop.Metadata] = Base.Kelvin;
        ((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, resource, null, null);

        prop = ColorRenderingIndexProperty =
            LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Lamp>(
                nameof(ColorRenderingIndex),
                new ResourceValue<string>("ColorRenderingIndex"),
                metadata: null);

        ((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, resource, null, null);
    }
    #endregion

    private double _luminousFlux;
    private double _colorRenderingIndex;
    private double _colorTemperature;

    #region Constructors

    public Lamp()
    {
    }

    /// <summary>
    /// Color temperature and rendering index arrive as int and widen to double, so 2700 is stored
    /// as 2700.0.
    /// </summary>
    public Lamp(IMultiCulture<string> name, IMultiCulture<string> type, double luminousFlux, int colorTemperature, int colorRenderingIndex)
        : base(name, type)
    {
        _luminousFlux = luminousFlux;
        _colorTemperature = colorTemperature;
        _colorRenderingIndex = colorRenderingIndex;
    }
    #endregion

    public double LuminousFlux
    {
        get => _luminousFlux;
        // The change flag comes from an exact double comparison, so assigning 2700.0 over a stored
        // 2700.0 passes false to SetValue.
        set => SetValue(nameof(LuminousFlux), _luminousFlux != value, value, ref _luminousFlux, false);
    }

    public double ColorTemperature
    {
        get => _colorTemperature;
        set => SetValue(nameof(ColorTemperature), _colorTemperature != value, value, ref _colorTemperature, false);
    }

    public double ColorRenderingIndex
    {
        get => _colorRenderingIndex;
        set => SetValue(nameof(ColorRenderingIndex), _colorRenderingIndex != value, value, ref _colorRenderingIndex, false);
    }

    /// <summary>
    /// Lamp's three descriptors follow every descriptor the base class reports.
    /// </summary>
    public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties
        .Concat(LuminousFluxProperty, ColorTemperatureProperty, ColorRenderingIndexProperty);

    public override void Serialize(ISerializationData data)
    {
        // Base data is written first. The three values after it are keyed by name, so their order
        // here need not match the order the Activator reads them in.
        base.Serialize(data);
        data.AddValueType(_luminousFlux, nameof(LuminousFlux));
        data.AddValueType(_colorRenderingIndex, nameof(ColorRenderingIndex));
        data.AddValueType(_colorTemperature, nameof(ColorTemperature));
    }
}
