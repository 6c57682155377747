using System.Collections.Generic;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.UsedLuminairesWizard
{
	/// <summary>
	/// The luminaires used in the project (<see cref="SimpleViewModelBase{T}.Model"/>), each with
	/// its picture.
	/// </summary>
	public class UsedLuminairesViewModel : SimpleViewModelBase<IList<LuminaireData>>
	{
		/// <summary>
		/// The picture of the luminaire of a used luminaire.
		/// </summary>
		public static readonly IProperty ImageProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireData>(nameof(LuminaireData.Luminaire), false).SubProperty(Luminaire.ImageProperty);
	}
}
