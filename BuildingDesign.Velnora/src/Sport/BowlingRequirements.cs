/*
 * Gives the requirements for an indoor-only sport with two reference areas: a lane area named from
 * the approach-and-lanes resource and a ShootingArea named for the pins. Horizontal illuminance
 * and uniformity are fixed numbers. GRatio and colour rendering index still vary with
 * SportLightingClass.
 */
using LorsaRa.Common.XML;
using System.Collections.Generic;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BowlingRequirements : BaseSportRequirements
    {
        public BowlingRequirements()
        {
            SportLocation = SportLocation.Indoor;

            ReferenceAreas.Add(new ReferenceArea(this, 18.3, 1, 11, 1, SportLocation.Indoor, false, Resx.SportApproachAndLanes));
            // A ShootingArea rather than a plain ReferenceArea, so the pins get that subclass's
            // behaviour and their own resource name.
            ReferenceAreas.Add(new ShootingArea(this, SportLocation.Indoor, Resx.BowlingPins));
        }

        public override string Name => Resx.Bowling_name;

        public override IEnumerable<SportLocation> AvailableSportLocations
        {
            get
            {
                yield return SportLocation.Indoor;
            }
        }

        /// <summary>
        /// Fixed at 200 and 0.5 for every lighting class, unlike the two class-dependent values
        /// below.
        /// </summary>
        public override double HorizontalIlluminance => 200d;

        public override double HorizontalUniformity => 0.5;

        public override double GRatio => Helper.GRatioByClass_35_40_40(SportLightingClass);

        public override double ColorRenderingIndex => Helper.ColorIndexByClass_80_60_60(SportLightingClass);

        public class Activator : BaseSportRequirements.Activator
        {
            public override ISportRequirements Initialize() => new BowlingRequirements();
        }
    }
}
