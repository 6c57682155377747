/*
 * Gives the lighting requirements for an outdoor-only sport. The constructor fixes the location to
 * Outdoor and registers one reference area with this object as its parent. Illuminance,
 * uniformity, GRatio and colour rendering index are each looked up through Helper from the current
 * SportLightingClass. The nested Activator builds a fresh instance.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BobsleighLugeTobogganingRequirements : BaseSportRequirements
    {
        public BobsleighLugeTobogganingRequirements()
        {
            SportLocation = SportLocation.Outdoor;

            // The area's own location flag is Outdoor only, in line with the single value that
            // AvailableSportLocations offers.
            ReferenceAreas.Add(new ReferenceArea(this, 50, 1.5, 17, 3, SportLocation.Outdoor, false));
        }

        public override string Name => Resx.BobsleighLugeTobogganing_name;

        /// <summary>
        /// Yields exactly one value, so Outdoor is the only location that can be offered for this
        /// sport.
        /// </summary>
        public override IEnumerable<SportLocation> AvailableSportLocations
        {
            get
            {
                yield return SportLocation.Outdoor;
            }
        }

        /// <summary>
        /// Expression-bodied, so the value is looked up again on every read and follows any change
        /// to SportLightingClass.
        /// </summary>
        public override double HorizontalIlluminance => Helper.IlluminanceByClass_300_200_50(SportLightingClass);

        public override double HorizontalUniformity => Helper.UniformityByClass_07_05_04(SportLightingClass);

        public override double GRatio => Helper.GRatioByClass_50_50_55(SportLightingClass);

        public override double ColorRenderingIndex => Helper.ColorIndexByClass_70_60_60(SportLightingClass);

        public class Activator : BaseSportRequirements.Activator
        {
            public override ISportRequirements Initialize() => new BobsleighLugeTobogganingRequirements();
        }
    }
}
