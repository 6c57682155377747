/*
 * Describes curling lighting, defaulting to indoor play while also offering outdoor.
 * CurlingRequirements registers a rink area and a CurlingHouseArea, both marked with the combined
 * Indoor | Outdoor location so they apply whichever location is chosen. CurlingHouseArea keeps its
 * illuminance at 300 regardless of lighting class. It round-trips through the XML serialization by
 * writing its constructor arguments under named keys, which its Activator reads back into the same
 * constructor.
 */
using LorsaRa.Common.XML;
using System;
using System.Collections.Generic;
using VelnoraSportLighting = BuildingDesign.Velnora.Sport;

namespace BuildingDesign.Velnora.Sport
{
	public class CurlingHouseArea : ReferenceArea
	{
		public CurlingHouseArea(ISportRequirements parent, double length, double width, int lengthPointsNumber, int widthPointsNumber, string name = null)
			: base(parent, length, width, lengthPointsNumber, widthPointsNumber, VelnoraSportLighting.SportLocation.Indoor | SportLocation.Outdoor, false, name)
		{
		}

		/// <summary>
		/// Constant override: the house keeps 300 for every SportLightingClass, whereas the sport's
		/// own HorizontalIlluminance is 200.
		/// </summary>
		public override double Illuminance => 300;

		/// <summary>
		/// Location and the TA flag are not written because the constructor always passes the same
		/// values for them to the base.
		/// </summary>
		public override void Serialize(ISerializationData data)
		{
			data.AddReferenceType<ISportRequirements>(Parent, "Parent");
			data.AddValueType<double>(Length.FromValue, "Length");
			data.AddValueType<double>(Width.FromValue, "Width");
			data.AddValueType<int>(LengthPointsNumber.FromValue, "LengthPointsNumber");
			data.AddValueType<int>(WidthPointsNumber.FromValue, "WidthPointsNumber");
			data.AddReferenceType<string>(Name, "Name");
		}
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// These keys must match the ones written in Serialize exactly; renaming a key on
				// only one side breaks reading of saved data.
				return new CurlingHouseArea(data.GetPropertyValue<ISportRequirements>("Parent"),
										   data.GetPropertyValue<double>("Length"),
										   data.GetPropertyValue<double>("Width"),
										   data.GetPropertyValue<int>("LengthPointsNumber"),
										   data.GetPropertyValue<int>("WidthPointsNumber"),
										   data.GetPropertyValue<string>("Name"));
			}
			/// <summary>
			/// Left empty because CanFillProperties is false and every value is already passed
			/// through CreateObject.
			/// </summary>
			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	public class CurlingRequirements : BaseSportRequirements
	{
		public CurlingRequirements(VelnoraSportLighting.SportLocation location = VelnoraSportLighting.SportLocation.Indoor)
		{
			SportLocation = location;
			this.ReferenceAreas.Add(new ReferenceArea(this, 38.5, 46.5, 4.3, 4.75, 15, 15, 3, 3, VelnoraSportLighting.SportLocation.Indoor | SportLocation.Outdoor, false, Properties.Resources.CurlingRink));
			this.ReferenceAreas.Add(new CurlingHouseArea(this, 5, 4.3, 9, 7, Properties.Resources.CurlingHouse));
		}

		public override string Name => Properties.Resources.Curling_name;

		public override IEnumerable<VelnoraSportLighting.SportLocation> AvailableSportLocations
		{
            get
            {
				yield return SportLocation.Indoor;
				yield return SportLocation.Outdoor;
            }
		}

		public override double HorizontalIlluminance => 200;
		public override double HorizontalUniformity => 0.7;
		public override double GRatio => Helper.GRatioByClass_35_40_40(SportLightingClass);
		public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(SportLightingClass);

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new CurlingRequirements(VelnoraSportLighting.SportLocation.Indoor);
			}
		}
	}
}
