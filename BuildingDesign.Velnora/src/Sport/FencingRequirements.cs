/*
 * Describes fencing on top of TableA1, with horizontal and vertical reference areas for two piste
 * sizes; the larger area of each pair is flagged as TA, and HasTA is true. FencingVerticalArea is
 * an indoor area whose illuminance depends on both its TA flag and the parent's
 * SportLightingClass. It serializes its constructor arguments, including IsTA, under named keys
 * that its Activator passes back into the constructor.
 */
using LorsaRa.Common.XML;
using System;

namespace BuildingDesign.Velnora.Sport
{
	public class FencingVerticalArea : ReferenceArea
	{
		public FencingVerticalArea(ISportRequirements parent, double length, double width, int lengthPointsNumber, int widthPointsNumber, bool isTA = false)
			: base(parent, length, width, lengthPointsNumber, widthPointsNumber, SportLocation.Indoor, isTA, null, true)
		{
		}

		public override double Illuminance
		{
			get
			{
				// Non-TA areas use the Helper lookup; TA areas use fixed values of 375 for class
				// I, 225 for class II and 150 for any other class.
				if (!IsTA)
					return Helper.IlluminanceByClass_500_300_200(Parent.SportLightingClass);

				if (Parent.SportLightingClass == SportLightingClass.I)
					return 375;
				if (Parent.SportLightingClass == SportLightingClass.II)
					return 225;
				return 150;
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddReferenceType<ISportRequirements>(Parent, "Parent");
			data.AddValueType<double>(Length.FromValue, "Length");
			data.AddValueType<double>(Width.FromValue, "Width");
			data.AddValueType<int>(LengthPointsNumber.FromValue, "LengthPointsNumber");
			data.AddValueType<int>(WidthPointsNumber.FromValue, "WidthPointsNumber");
			data.AddValueType<bool>(IsTA, "IsTA");
		}
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// Reading IsTA back matters because it selects which illuminance branch the
				// restored area uses.
				return new FencingVerticalArea(data.GetPropertyValue<ISportRequirements>("Parent"),
											   data.GetPropertyValue<double>("Length"),
											   data.GetPropertyValue<double>("Width"),
											   data.GetPropertyValue<int>("LengthPointsNumber"),
											   data.GetPropertyValue<int>("WidthPointsNumber"),
											   data.GetPropertyValue<bool>("IsTA"));
			}
			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
	public class FencingRequirements : TableA1
	{
		public FencingRequirements()
		{
			this.ReferenceAreas.Add(new ReferenceArea(this, 14, 2, 11, 3, SportLocation.Indoor));
			this.ReferenceAreas.Add(new ReferenceArea(this, 18, 5, 11, 3, SportLocation.Indoor, true));

			// These vertical counterparts use the same sizes and grids as the two horizontal areas
			// above, with the TA flag set on the second.
			this.ReferenceAreas.Add(new FencingVerticalArea(this, 14, 2, 11, 3));
			this.ReferenceAreas.Add(new FencingVerticalArea(this, 18, 5, 11, 3, true));
		}

		public override string Name => Properties.Resources.Fencing_name;
		public override string Note => Properties.Resources.Fencing_note;
		public override bool HasTA => true;

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new FencingRequirements();
			}
		}
	}
}
