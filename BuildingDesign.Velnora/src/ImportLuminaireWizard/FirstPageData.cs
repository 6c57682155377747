/*
 * Holds the first page of the luminaire import wizard: two database groups, one for the imported
 * luminaire and one for its lamps, each a property that the wizard lists through
 * AvailableProperties. Each setter raises a change only when a different group object is assigned,
 * so assigning the group already held does nothing.
 */
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.ImportLuminaireWizard
{
	/// <summary>
	/// The first page of the luminaire import: the database groups that the imported luminaire
	/// (<see cref="SimpleWizardSubDataBase{T}.ParentData"/>) and its lamps go into.
	/// </summary>
	public class FirstPageData : SimpleWizardSubDataBase<Luminaire>
	{
		public static readonly IProperty LuminaireGroupIProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<FirstPageData>(nameof(LuminaireGroup), true, false, new ResourceValue<string>("LuminaireGroup"));

		public static readonly IProperty LampGroupIProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<FirstPageData>(nameof(LampGroup), true, false, new ResourceValue<string>("LampGroup"));

		private Group _luminaireGroup;
		private Group _lampGroup;

		public FirstPageData(Luminaire parentData)
			: base(parentData)
		{
		}

		public Group LuminaireGroup
		{
			get => _luminaireGroup;
			// Compared by reference, so an equal but distinct group object still counts as a
			// change.
			set => SetValue(nameof(LuminaireGroup), !ReferenceEquals(_luminaireGroup, value), value, ref _luminaireGroup);
		}

		public Group LampGroup
		{
			get => _lampGroup;
			set => SetValue(nameof(LampGroup), !ReferenceEquals(_lampGroup, value), value, ref _lampGroup);
		}

		/// <summary>
		/// These two properties are always offered, in this order.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => new[] { LuminaireGroupIProperty, LampGroupIProperty };
	}
}
