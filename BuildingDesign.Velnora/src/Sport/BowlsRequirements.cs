/*
 * Gives the requirements for an indoor-only sport. The constructor fixes the location to Indoor
 * and registers one reference area given as ranges. A sport-specific note is exposed from
 * resources, and all four lighting values are looked up from the current SportLightingClass
 * through Helper.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BowlsRequirements : BaseSportRequirements
    {
        public BowlsRequirements()
        {
            SportLocation = SportLocation.Indoor;

            // Length 13.7–40, width 1.8–4.5 and point counts 11–15 by 3–3, in the same range order
            // as BoxingArea's base call.
            ReferenceAreas.Add(new ReferenceArea(this, 13.7, 40, 1.8, 4.5, 11, 15, 3, 3, SportLocation.Indoor, false));
        }

        public override string Name => Resx.Bowls_name;
        
        /// <summary>
        /// Overridden so that this sport carries its own remark text from resources.
        /// </summary>
        public override string Note => Resx.Bowls_note;

        public override IEnumerable<SportLocation> AvailableSportLocations
        {
            get
            {
                yield return SportLocation.Indoor;
            }
        }

        /// <summary>
        /// Each read picks the value for the current SportLightingClass, so changing the class
        /// changes the results at once.
        /// </summary>
        public override double HorizontalIlluminance => Helper.IlluminanceByClass_500_500_300(SportLightingClass);

        public override double HorizontalUniformity => Helper.UniformityByClass_08_08_05(SportLightingClass);

        public override double GRatio => Helper.GRatioByClass_35_40_40(SportLightingClass);

        public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(SportLightingClass);

        public class Activator : BaseSportRequirements.Activator
        {
            public override ISportRequirements Initialize() => new BowlsRequirements();
        }
    }
}
