/*
 * Defines the requirements for a sport whose lighting values come from the TableA8A20 base. Its
 * single reference area is given as ranges and is allowed both indoors and outdoors, and the
 * Activator always starts from an indoor instance.
 */
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BoulesRequirements : TableA8A20
    {
        public BoulesRequirements(SportLocation location = SportLocation.Indoor) : base(location)
        {
            // The eight numbers follow the order that BoxingArea uses in its base call: length
            // 17.5–28, width 2.5–4, then the point-count ranges 11–13 and 3–3.
            ReferenceAreas.Add(new ReferenceArea(this, 17.5, 28, 2.5, 4, 11, 13, 3, 3, SportLocation.Indoor | SportLocation.Outdoor, false));
        }

        public override string Name => Resx.Boules_name;

        public class Activator : BaseSportRequirements.Activator
        {
            public override ISportRequirements Initialize() => new BoulesRequirements(SportLocation.Indoor);
        }
    }
}
