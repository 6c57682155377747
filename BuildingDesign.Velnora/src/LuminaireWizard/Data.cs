/*
 * Data model of a single-page luminaire wizard: the constructor adds the instance itself as the
 * only page and makes it current. The one editable value, Luminaire, is exposed through a
 * descriptor built in the static constructor, whose metadata is set to not read-only. Finishing
 * needs a luminaire, and the result is CloneOrDefault applied to it.
 */
using LorsaRa;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.Wizard;
using BuildingDesign.Velnora.Properties;
using System.Collections.Generic;
using System.Windows;

namespace BuildingDesign.Velnora.LuminaireWizard
{
	public class Data : WizardDataBase, IHaveAvailableProperties
	{
		public static IProperty LuminaireProperty;

		private Luminaire _luminaire;

		public Luminaire Luminaire
		{
			get
			{
				return _luminaire;
			}
			set
			{
				// The change flag is reference inequality, so assigning the same instance again
				// reports no change.
				SetValue("Luminaire", _luminaire != value, value, _luminaire, delegate
				{
					_luminaire = value;
				}, false);
			}
		}

		public IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				yield return LuminaireProperty;
			}
		}

		public override bool CanFinish => base.CanFinish && Luminaire != null;

		public override object Result => LorsaRa.Common.Helper.CloneOrDefault(Luminaire, null);

		static Data()
		{
			LuminaireProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Data>("Luminaire", true, false, null);
			LorsaRa.Common.Metadata.IsReadOnly[LuminaireProperty.Metadata] = false;
			LorsaRa.Common.Metadata.IsReadOnlyValue[LuminaireProperty.Metadata] = false;
			LorsaRa.Common.Metadata.IsReadOnlyValueAccess[LuminaireProperty.Metadata] = false;
		}

		public Data()
		{
			base.Pages.Add(this);
			base.Pages.Current = this;
		}
	}
}
