/*
 * Describes dancing on top of TableA3, adding one indoor reference area named after the sport
 * itself; the Activator returns a new instance.
 */
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Sport
{
	public class DancingRequirements : TableA3
	{
		public DancingRequirements()
		{
			this.ReferenceAreas.Add(new ReferenceArea(this, SportLocation.Indoor, Properties.Resources.Dancing_name));
		}

		public override string Name => Properties.Resources.Dancing_name;

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new DancingRequirements();
			}
		}
	}
}
