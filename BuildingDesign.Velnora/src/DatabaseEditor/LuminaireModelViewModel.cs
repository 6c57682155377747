using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.LuminaireModelFactories;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Edits the 3D model of a luminaire in the database editor: which model it has (one of
	/// <see cref="ModelFactories"/>) and the dimensions that model uses.
	/// </summary>
	public class LuminaireModelViewModel : SimpleViewModelBase<Luminaire>
	{
		public LuminaireModelViewModel(Luminaire luminaire)
			: base(luminaire)
		{
		}

		public ILuminaireModelFactory[] ModelFactories => BuildingDesign.Velnora.Helper.LuminaireModelFactories;

		/// <summary>
		/// The model of the luminaire; choosing one marks the luminaire with it.
		/// </summary>
		public ILuminaireModelFactory ModelFactory
		{
			get => Model == null ? null : BuildingDesign.Velnora.Helper.GetLuminaireModelFactory(Model);
			set
			{
				if (value != null && Model != null && !ReferenceEquals(value, ModelFactory))
				{
					value.SetLuminaireDimensions(Model);
					OnPropertyChanged(nameof(ModelFactory));
					OnPropertyChanged(nameof(DimensionProperties));
				}
			}
		}

		/// <summary>
		/// The dimensions of the luminaire that its model uses.
		/// </summary>
		public IList<IProperty> DimensionProperties => ModelFactory?.DimensionProperties ?? new List<IProperty>();
	}
}
