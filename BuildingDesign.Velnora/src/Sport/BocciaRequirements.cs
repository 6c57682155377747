/*
 * Defines the requirements for a sport whose lighting values come from the TableA8A20 base. Its
 * single reference area is allowed both indoors and outdoors, while the Activator always starts
 * from an indoor instance.
 */
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BocciaRequirements : TableA8A20
    {
        public BocciaRequirements(SportLocation location = SportLocation.Indoor) : base(location)
        {
            // The Indoor | Outdoor flags let this area apply whichever location is passed to the
            // constructor.
            ReferenceAreas.Add(new ReferenceArea(this, 12.5, 6, 11, 5, SportLocation.Indoor | SportLocation.Outdoor, false));
        }

        public override string Name => Resx.Boccia_name;

        public class Activator : BaseSportRequirements.Activator
        {
            public override ISportRequirements Initialize() => new BocciaRequirements(SportLocation.Indoor);
        }
    }
}
