/*
 * Describes equestrian lighting on top of TableA3A13 and passes the chosen location, Outdoor by
 * default, to the base. The constructor adds jumping and dressage areas in both an indoor and an
 * outdoor size, each marked with its own location, so all four areas exist whichever location is
 * selected.
 */
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Sport
{
	public class EquestrianRequirements : TableA3A13
	{
		public EquestrianRequirements(SportLocation location = SportLocation.Outdoor)
			: base(location)
		{
			this.ReferenceAreas.Add(new ReferenceArea(this, 60, 40, 17, 11, SportLocation.Indoor, false, Properties.Resources.Jumping));
			this.ReferenceAreas.Add(new ReferenceArea(this, 70, 30, 19, 9, SportLocation.Indoor, false, Properties.Resources.Dressage));
			this.ReferenceAreas.Add(new ReferenceArea(this, 110, 55, 21, 11, SportLocation.Outdoor, false, Properties.Resources.Jumping));
			this.ReferenceAreas.Add(new ReferenceArea(this, 65, 25, 17, 7, SportLocation.Outdoor, false, Properties.Resources.Dressage));
		}

		public override string Name => Properties.Resources.Equestrian_name;

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new EquestrianRequirements(SportLocation.Outdoor);
			}
		}
	}
}
