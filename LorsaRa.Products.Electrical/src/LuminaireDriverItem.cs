/*
 * Models a luminaire driver as a change-notifying, serializable item holding a name, input power,
 * luminous flux and colour temperature. The static constructor builds one read-only property
 * descriptor per value and tags it with the technical group, plus a unit and number format where
 * one applies. AvailableProperties hands these descriptors out in a fixed order. Serialize writes
 * the four fields, and the nested Activator rebuilds an item from them through the four-argument
 * constructor, so a stored non-null name is kept rather than regenerated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Products.Electrical
{
	[DebuggerDisplay("{Name}")]
	public class LuminaireDriverItem : NotifyPropertyChange, ISerializable, IHaveAvailableProperties
	{
		public static readonly IProperty NameProperty;
		public static readonly IProperty PowerProperty;
		public static readonly IProperty LuminousFluxProperty;
		public static readonly IProperty ColorTemperatureProperty;

		/// <summary>
		/// Runs once per type, so the descriptors and their metadata exist before any instance or
		/// property list is used.
		/// </summary>
		static LuminaireDriverItem()
		{
			ResourceValue<string> group_Technical = new ResourceValue<string>("Group_Technical");

			PropertyWithDescriptor nameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<LuminaireDriverItem>("Name", new ResourceValue<string>("Name"), null);
			NameProperty = nameProperty;
			((IMetadataKey<string, object>)Metadata.Group).SetValue(nameProperty.Metadata, group_Technical, null, null);

			PropertyWithDescriptor powerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<LuminaireDriverItem>("Power", new ResourceValue<string>("InputPower"), null);
			PowerProperty = powerProperty;
			((IMetadataKey<string, object>)Metadata.Group).SetValue(powerProperty.Metadata, group_Technical, null, null);
			Metadata.Quality[powerProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Watt;
			// Shows power with two decimals, so 12.5 appears as 12.50.
			Metadata.NumberFormat[powerProperty.Metadata] = "F2";

			PropertyWithDescriptor luminousFluxProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<LuminaireDriverItem>("LuminousFlux", new ResourceValue<string>("LuminousFlux_Name"), null);
			LuminousFluxProperty = luminousFluxProperty;
			Metadata.Quality[luminousFluxProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Lumen;
			((IMetadataKey<string, object>)Metadata.Group).SetValue(luminousFluxProperty.Metadata, group_Technical, null, null);

			PropertyWithDescriptor colorTemperatureProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<LuminaireDriverItem>("ColorTemperature", new ResourceValue<string>("ColorTemperature"), null);
			ColorTemperatureProperty = colorTemperatureProperty;
			Metadata.Quality[colorTemperatureProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Kelvin;
			// Colour temperature is the only value that also sets a display quality, and it is
			// kelvin as well.
			Metadata.DisplayQuality[colorTemperatureProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Kelvin;
			((IMetadataKey<string, object>)Metadata.Group).SetValue(colorTemperatureProperty.Metadata, group_Technical, null, null);
		}

		public LuminaireDriverItem()
		{
		}

		/// <summary>
		/// A null name is generated from the values. For example, 18, 1500, 3000 gives "18W,
		/// 1500lm, 3000K". The numbers use the current culture, so 12.5 can appear as "12,5W".
		/// </summary>
		public LuminaireDriverItem(double power, double luminousFlux, double colorTemperature = 0.0, string name = null)
		{
			_power = power;
			_luminousFlux = luminousFlux;
			_colorTemperature = colorTemperature;
			if (name != null)
			{
				_name = name;
				return;
			}
			_name = _power.ToString() + "W";
			_name = _name + ", " + _luminousFlux.ToString() + "lm";
			// Zero means "not given" here, so a genuine 0 K never appears in a generated name.
			if (_colorTemperature != 0.0)
			{
				_name = _name + ", " + _colorTemperature.ToString() + "K";
			}
		}

		public string Name
		{
			get => _name;
			set
			{
				// The inequality is computed before the field is passed by reference, so it
				// compares against the old value.
				SetValue("Name", _name != value, value, ref _name);
			}
		}

		public double Power
		{
			get => _power;
			set
			{
				// For doubles, NaN != NaN is true, so assigning NaN always counts as a change.
				SetValue("Power", _power != value, value, ref _power);
			}
		}

		public double LuminousFlux
		{
			get => _luminousFlux;
			set
			{
				SetValue("LuminousFlux", _luminousFlux != value, value, ref _luminousFlux);
			}
		}

		public double ColorTemperature
		{
			get => _colorTemperature;
			set
			{
				SetValue("ColorTemperature", _colorTemperature != value, value, ref _colorTemperature);
			}
		}

		public IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				yield return NameProperty;
				yield return PowerProperty;
				yield return LuminousFluxProperty;
				yield return ColorTemperatureProperty;
			}
		}

		public void Serialize(ISerializationData data)
		{
			// These keys must match the ones CreateObject reads back.
			data.AddValueType<double>(_power, "Power");
			data.AddValueType<double>(_luminousFlux, "LuminousFlux");
			data.AddValueType<double>(_colorTemperature, "ColorTemperature");
			data.Add(_name, "Name", SerializationType.Attribute);
		}

		private string _name;
		private double _power;
		private double _luminousFlux;
		private double _colorTemperature;

		public class Activator : IObjectActivator
		{
			/// <summary>
			/// FillProperties throws, so an item can only be built through CreateObject.
			/// </summary>
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// Missing entries fall back to 0.0 and null, so a record with no name gets a
				// generated one, such as "0W, 0lm".
				return new LuminaireDriverItem(data.GetPropertyValue<double>("Power", 0.0), data.GetPropertyValue<double>("LuminousFlux", 0.0), data.GetPropertyValue<double>("ColorTemperature", 0.0), data.GetPropertyValue<string>("Name", null));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new NotSupportedException();
			}
		}
	}
}
