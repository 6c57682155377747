using System.Collections.Generic;

namespace BuildingDesign.Velnora.Sport
{
	/// <summary>
	/// Requirements shared by the indoor sports of table A.1.
	/// </summary>
	public abstract class TableA1 : BaseSportRequirements
	{
		protected TableA1()
		{
			SportLocation = SportLocation.Indoor;
		}

		public override IEnumerable<SportLocation> AvailableSportLocations
		{
			get { yield return SportLocation.Indoor; }
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_750_500_300(SportLightingClass);

		public override double HorizontalUniformity => Helper.UniformityByClass_07_07_05(SportLightingClass);

		public override double GRatio => Helper.GRatioByClass_35_40_40(SportLightingClass);

		public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(SportLightingClass);
	}

	/// <summary>
	/// Requirements of the sports of table A.3, played indoors only.
	/// </summary>
	public abstract class TableA3 : BaseSportRequirements
	{
		protected TableA3()
		{
			SportLocation = SportLocation.Indoor;
		}

		public override IEnumerable<SportLocation> AvailableSportLocations
		{
			get { yield return SportLocation.Indoor; }
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_500_300_200(SportLightingClass);

		public override double HorizontalUniformity => Helper.UniformityByClass_07_07_05(SportLightingClass);

		public override double GRatio => Helper.GRatioByClass_35_40_40(SportLightingClass);

		public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(SportLightingClass);
	}

	/// <summary>
	/// Sports played indoors (the first table named) or outdoors (the second): the indoor values
	/// come from the first table, the outdoor ones from the second.
	/// </summary>
	public abstract class IndoorOutdoorTable : BaseSportRequirements
	{
		protected IndoorOutdoorTable(SportLocation location)
		{
			SportLocation = location;
		}

		public override IEnumerable<SportLocation> AvailableSportLocations
		{
			get
			{
				yield return SportLocation.Indoor;
				yield return SportLocation.Outdoor;
			}
		}

		protected bool IsIndoor => SportLocation == SportLocation.Indoor;

		public override double HorizontalUniformity => Helper.UniformityByClass_07_07_05(SportLightingClass);

		public override double GRatio => IsIndoor ? Helper.GRatioByClass_35_40_40(SportLightingClass) : Helper.GRatioByClass_50_50_55(SportLightingClass);

		public override double ColorRenderingIndex => IsIndoor ? Helper.ColorIndexByClass_80_60_60(SportLightingClass) : Helper.ColorIndexByClass_70_60_60(SportLightingClass);
	}

	/// <summary>
	/// Tables A.2 (indoor) and A.21 (outdoor).
	/// </summary>
	public abstract class TableA2A21 : IndoorOutdoorTable
	{
		protected TableA2A21(SportLocation location) : base(location)
		{
		}

		public override double HorizontalIlluminance => IsIndoor ? Helper.IlluminanceByClass_750_500_300(SportLightingClass) : Helper.IlluminanceByClass_500_300_200(SportLightingClass);
	}

	/// <summary>
	/// Tables A.3 (indoor) and A.13 (outdoor).
	/// </summary>
	public abstract class TableA3A13 : IndoorOutdoorTable
	{
		protected TableA3A13(SportLocation location) : base(location)
		{
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_500_300_200(SportLightingClass);
	}

	/// <summary>
	/// Tables A.8 (indoor) and A.20 (outdoor).
	/// </summary>
	public abstract class TableA8A20 : IndoorOutdoorTable
	{
		protected TableA8A20(SportLocation location) : base(location)
		{
		}

		public override double HorizontalIlluminance => IsIndoor ? Helper.IlluminanceByClass_500_300_200(SportLightingClass) : Helper.IlluminanceByClass_200_100_50(SportLightingClass);
	}
}
