/*
 * Describes cricket lighting for both indoor and outdoor play, and the location passed to the
 * constructor decides which branch each location-dependent property takes. The constructor adds
 * the same three reference areas for either location: an indoor area, an outdoor square and an
 * outfield area, each carrying its own location marker. Uniformity, glare ratio and colour
 * rendering check SportLocation on every read, so changing the location after construction
 * switches their values without rebuilding the areas.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using VelnoraSportLighting = BuildingDesign.Velnora.Sport;

namespace BuildingDesign.Velnora.Sport
{
	public class CricketRequirements : BaseSportRequirements
	{
		/// <summary>
		/// Defaults to Outdoor, the same value the Activator passes explicitly.
		/// </summary>
		public CricketRequirements(VelnoraSportLighting.SportLocation location = VelnoraSportLighting.SportLocation.Outdoor)
		{
			SportLocation = location;
			this.ReferenceAreas.Add(new ReferenceArea(this, 32, 20, 15, 9, SportLocation.Indoor));
			this.ReferenceAreas.Add(new ReferenceArea(this, 27.4, 27.4, 13, 13, SportLocation.Outdoor, false, Properties.Resources.SportSquare, false));
			this.ReferenceAreas.Add(new OutFieldFieldArea(this, 120, 120, 21, 21, Properties.Resources.SportField));
		}
		public override string Name => Properties.Resources.Cricket_name;
		public override bool HasTA => false;
		public override IEnumerable<VelnoraSportLighting.SportLocation> AvailableSportLocations
		{
			get
			{
				yield return VelnoraSportLighting.SportLocation.Indoor;
				yield return VelnoraSportLighting.SportLocation.Outdoor;
			}
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_750_500_300(this.SportLightingClass);
		public override double HorizontalUniformity
		{
			get
			{
				// Indoor gives a fixed 0.7 for every lighting class; only outdoor varies by class.
				if (this.SportLocation == VelnoraSportLighting.SportLocation.Indoor)
					return 0.7;
				return Helper.UniformityByClass_07_07_05(this.SportLightingClass);
			}
		}
		public override double GRatio
		{
			get
			{
				if (this.SportLocation == VelnoraSportLighting.SportLocation.Indoor)
					return Helper.GRatioByClass_35_40_40(this.SportLightingClass);
				return Helper.GRatioByClass_50_50_55(this.SportLightingClass);
			}
		}
		public override double ColorRenderingIndex
		{
			get
			{
				if (this.SportLocation == VelnoraSportLighting.SportLocation.Indoor)
					return Helper.ColorIndexByClass_80_60_60(this.SportLightingClass);
				return Helper.ColorIndexByClass_70_60_60(this.SportLightingClass);
			}
		}

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new CricketRequirements(VelnoraSportLighting.SportLocation.Outdoor);
			}
		}
	}
}
