/*
 * Describes the lighting requirements for boxing as an indoor-only sport. The constructor fixes
 * the location to Indoor and registers one plain reference area and two BoxingArea entries, all
 * given the same size and grid arguments. Illuminance, uniformity and colour rendering are
 * recomputed from the current SportLightingClass through Helper lookups on each read. The nested
 * Activator builds a fresh default instance.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using VelnoraSportLighting = BuildingDesign.Velnora.Sport;

namespace BuildingDesign.Velnora.Sport
{
	public class BoxingRequirements : BaseSportRequirements
	{
		public BoxingRequirements()
		{
			SportLocation = VelnoraSportLighting.SportLocation.Indoor;
			this.ReferenceAreas.Add(new ReferenceArea(this, 7.1, 11.1, 7.1, 11.1, 9, 11, 9, 11, VelnoraSportLighting.SportLocation.Indoor));
			// The two BoxingArea entries differ only in name and flag: this one has no name and
			// passes true, while the next takes the training-areas resource name.
			this.ReferenceAreas.Add(new BoxingArea(this, 7.1, 11.1, 7.1, 11.1, 9, 11, 9, 11, null, true));
			this.ReferenceAreas.Add(new BoxingArea(this, 7.1, 11.1, 7.1, 11.1, 9, 11, 9, 11, Properties.Resources.SportTrainingAreas));
		}
		public override string Name => Properties.Resources.Boxing_name;
		public override IEnumerable<VelnoraSportLighting.SportLocation> AvailableSportLocations
		{
			get
			{
				yield return VelnoraSportLighting.SportLocation.Indoor;
			}
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_2000_1000_500(this.SportLightingClass);
		public override double HorizontalUniformity => Helper.UniformityByClass_08_08_05(this.SportLightingClass);
		public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_80_60(this.SportLightingClass);

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new BoxingRequirements();
			}
		}
	}
}
