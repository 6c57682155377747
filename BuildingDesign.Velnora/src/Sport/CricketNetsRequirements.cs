/*
 * Describes cricket nets as an indoor-only sport with a single reference area. Illuminance, colour
 * rendering and glare ratio follow the current SportLightingClass through Helper lookups, while
 * horizontal uniformity stays at 0.8 for every class. The Activator returns a new default
 * instance.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using VelnoraSportLighting = BuildingDesign.Velnora.Sport;

namespace BuildingDesign.Velnora.Sport
{
	public class CricketNetsRequirements : BaseSportRequirements
	{
		public CricketNetsRequirements()
		{
			SportLocation = VelnoraSportLighting.SportLocation.Indoor;

			this.ReferenceAreas.Add(new ReferenceArea(this, 33, 4, 15, 3, VelnoraSportLighting.SportLocation.Indoor));
		}

		public override string Name => Properties.Resources.CricketNets_name;
		public override IEnumerable<VelnoraSportLighting.SportLocation> AvailableSportLocations
		{
			get
			{
				yield return VelnoraSportLighting.SportLocation.Indoor;
			}
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_1500_1000_750(this.SportLightingClass);
		/// <summary>
		/// Fixed value: unlike the neighbouring properties, it does not change with
		/// SportLightingClass.
		/// </summary>
		public override double HorizontalUniformity => 0.8;
		public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(this.SportLightingClass);
		public override double GRatio => Helper.GRatioByClass_35_40_40(this.SportLightingClass);

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new CricketNetsRequirements();
			}
		}
	}
}
