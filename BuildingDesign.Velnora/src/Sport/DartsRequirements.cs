/*
 * Describes darts as an indoor-only sport with two reference areas: a sized area for the oche and
 * a DartsArea for the target. DartsArea derives its illuminance from the parent's
 * SportLightingClass at read time. Because its constructor takes only the parent, the parent is
 * the only value it serializes and the only one its Activator reads back. The requirements report
 * zero for uniformity, colour rendering and glare ratio.
 */
using LorsaRa.Common.XML;
using System;
using System.Collections.Generic;
using VelnoraSportLighting = BuildingDesign.Velnora.Sport;

namespace BuildingDesign.Velnora.Sport
{
	public class DartsArea : ReferenceArea
	{
		public DartsArea(ISportRequirements parent)
			: base(parent, SportLocation.Indoor, Properties.Resources.DartsTarget, true)
		{
		}

		public override double Illuminance
		{
			get
			{
				if (Parent.SportLightingClass == SportLightingClass.I)
					return 750;
				if (Parent.SportLightingClass == SportLightingClass.II)
					return 500;
				return 300;
			}
		}

		/// <summary>
		/// Writes only Parent, under the key "Parent", which CreateObject reads to rebuild the
		/// area.
		/// </summary>
		public override void Serialize(ISerializationData data)
		{
			data.AddReferenceType<ISportRequirements>(Parent, "Parent");
		}
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new DartsArea(data.GetPropertyValue<ISportRequirements>("Parent"));
			}
			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
	public class DartsRequirements : BaseSportRequirements
	{
		public DartsRequirements()
		{
			SportLocation = VelnoraSportLighting.SportLocation.Indoor;

			this.ReferenceAreas.Add(new ReferenceArea(this, 3.7, 2, 7, 3, VelnoraSportLighting.SportLocation.Indoor, false, Properties.Resources.DartsOche));
			this.ReferenceAreas.Add(new DartsArea(this));
		}
		public override string Name => Properties.Resources.Darts_name;
		public override IEnumerable<VelnoraSportLighting.SportLocation> AvailableSportLocations
		{
			get
			{
				yield return VelnoraSportLighting.SportLocation.Indoor;
			}
		}

		public override double HorizontalIlluminance => Helper.IlluminanceByClass_200_100_50(this.SportLightingClass);
		public override double HorizontalUniformity => 0;
		public override double ColorRenderingIndex => 0;
		public override double GRatio => 0;

		public class Activator : BaseSportRequirements.Activator
		{
			public override ISportRequirements Initialize()
			{
				return new DartsRequirements();
			}
		}
	}
}
