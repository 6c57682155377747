/*
 * Describes fistball on top of TableA2A21, defaulting to indoor. Both reference areas carry the
 * combined Indoor | Outdoor location, and the larger one is flagged true, consistent with HasTA
 * being true.
 */
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Sport
{
	public class FistballRequirements : TableA2A21
	{
		public FistballRequirements(SportLocation location = SportLocation.Indoor)
			: base(location)
		{
			this.ReferenceAreas.Add(new ReferenceArea(this, 50, 20, 17, 7, SportLocation.Indoor | SportLocation.Outdoor));
			this.ReferenceAreas.Add(new ReferenceArea(this, 66, 32, 17, 9, SportLocation.Indoor | SportLocation.Outdoor, true));
		}

		public override string Name => Properties.Resources.Fistball_name;
		public override bool HasTA => true;

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new FistballRequirements();
			}
		}
	}
}
