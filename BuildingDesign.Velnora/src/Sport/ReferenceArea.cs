using LorsaRa.Common.Containments;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Sport
{
	/// <summary>
	/// An area of a sport facility on which the requirements are evaluated: its size (a single
	/// value or the range the rules allow), the grid of points on it and the locations it is valid
	/// in. TA marks a training area.
	/// </summary>
	public class ReferenceArea : ISerializable
	{
		public ReferenceArea(ISportRequirements parent, double length, double width, int lengthPointsNumber, int widthPointsNumber,
			SportLocation sportLocations, bool isTA = false, string name = null, bool isAreaVertical = false)
			: this(parent, length, length, width, width, lengthPointsNumber, lengthPointsNumber, widthPointsNumber, widthPointsNumber,
				sportLocations, isTA, name, isAreaVertical)
		{
		}

		public ReferenceArea(ISportRequirements parent, double lengthFrom, double lengthTo, double widthFrom, double widthTo,
			int lengthPointsNumberFrom, int lengthPointsNumberTo, int widthPointsNumberFrom, int widthPointsNumberTo,
			SportLocation sportLocations, bool isTA = false, string name = null, bool isAreaVertical = false)
		{
			Parent = parent;
			Length = new Interval<double>(lengthFrom, true, lengthTo, true);
			Width = new Interval<double>(widthFrom, true, widthTo, true);
			LengthPointsNumber = new Interval<int>(lengthPointsNumberFrom, true, lengthPointsNumberTo, true);
			WidthPointsNumber = new Interval<int>(widthPointsNumberFrom, true, widthPointsNumberTo, true);
			SportLocations = sportLocations;
			IsTA = isTA;
			Name = name;
			IsAreaVertical = isAreaVertical;
		}

		/// <summary>
		/// An area without given dimensions (the whole field, a target).
		/// </summary>
		public ReferenceArea(ISportRequirements parent, SportLocation sportLocations, string name = null, bool isAreaVertical = false)
			: this(parent, 0, 0, 0, 0, sportLocations, false, name, isAreaVertical)
		{
		}

		public ISportRequirements Parent { get; }

		public Interval<double> Length { get; }

		public Interval<double> Width { get; }

		public Interval<int> LengthPointsNumber { get; }

		public Interval<int> WidthPointsNumber { get; }

		public SportLocation SportLocations { get; }

		public bool IsTA { get; }

		public string Name { get; }

		public bool IsAreaVertical { get; }

		/// <summary>
		/// The illuminance required on the area; by default the sport's horizontal illuminance.
		/// </summary>
		public virtual double Illuminance => Parent.HorizontalIlluminance;

		public virtual void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Parent, "Parent");
			data.AddValueType(Length.FromValue, "LengthFrom");
			data.AddValueType(Length.ToValue, "LengthTo");
			data.AddValueType(Width.FromValue, "WidthFrom");
			data.AddValueType(Width.ToValue, "WidthTo");
			data.AddValueType(LengthPointsNumber.FromValue, "LengthPointsNumberFrom");
			data.AddValueType(LengthPointsNumber.ToValue, "LengthPointsNumberTo");
			data.AddValueType(WidthPointsNumber.FromValue, "WidthPointsNumberFrom");
			data.AddValueType(WidthPointsNumber.ToValue, "WidthPointsNumberTo");
			data.AddValueType(SportLocations, "SportLocations");
			data.AddValueType(IsTA, "IsTA");
			data.AddReferenceType(Name, "Name");
			data.AddValueType(IsAreaVertical, "IsAreaVertical");
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new ReferenceArea(
					data.GetPropertyValue("Parent", (ISportRequirements)null),
					data.GetPropertyValue("LengthFrom", 0.0),
					data.GetPropertyValue("LengthTo", 0.0),
					data.GetPropertyValue("WidthFrom", 0.0),
					data.GetPropertyValue("WidthTo", 0.0),
					data.GetPropertyValue("LengthPointsNumberFrom", 0),
					data.GetPropertyValue("LengthPointsNumberTo", 0),
					data.GetPropertyValue("WidthPointsNumberFrom", 0),
					data.GetPropertyValue("WidthPointsNumberTo", 0),
					data.GetPropertyValue("SportLocations", SportLocation.Indoor),
					data.GetPropertyValue("IsTA", false),
					data.GetPropertyValue<string>("Name", null),
					data.GetPropertyValue("IsAreaVertical", false));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new System.NotSupportedException();
			}
		}
	}

	/// <summary>
	/// The vertical target area at the end of a lane or range (pins, targets), with the
	/// illuminance of the sport's class doubled.
	/// </summary>
	public class ShootingArea : ReferenceArea
	{
		public ShootingArea(ISportRequirements parent, SportLocation sportLocations, string name = null)
			: base(parent, sportLocations, name, true)
		{
		}

		public override double Illuminance => 2 * Parent.HorizontalIlluminance;
	}

	/// <summary>
	/// The outfield around the square, lit to the lower class values.
	/// </summary>
	public class OutFieldFieldArea : ReferenceArea
	{
		public OutFieldFieldArea(ISportRequirements parent, double length, double width, int lengthPointsNumber, int widthPointsNumber, string name = null)
			: base(parent, length, width, lengthPointsNumber, widthPointsNumber, SportLocation.Outdoor, false, name)
		{
		}

		public override double Illuminance => Helper.IlluminanceByClass_500_300_200(Parent.SportLightingClass);
	}
}
