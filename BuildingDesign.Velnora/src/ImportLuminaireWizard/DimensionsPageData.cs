using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.LuminaireModelFactories;

namespace BuildingDesign.Velnora.ImportLuminaireWizard
{
	/// <summary>
	/// The page of the luminaire import that chooses the 3D model of the imported luminaire
	/// (<see cref="SimpleWizardSubDataBase{T}.ParentData"/>) and sets its dimensions.
	/// </summary>
	public class DimensionsPageData : SimpleWizardSubDataBase<Luminaire>
	{
		public static readonly IProperty ModelFactoryIProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DimensionsPageData>(nameof(ModelFactory), true, false, LorsaRa.Modelling.Properties.Resources.Model);

		private ILuminaireModelFactory _modelFactory;

		public DimensionsPageData(Luminaire parentData)
			: base(parentData)
		{
			_modelFactory = parentData == null ? null : Helper.GetLuminaireModelFactory(parentData);
		}

		/// <summary>
		/// The model of the luminaire; choosing one marks the luminaire with it.
		/// </summary>
		public ILuminaireModelFactory ModelFactory
		{
			get => _modelFactory;
			set
			{
				if (SetValue(nameof(ModelFactory), !ReferenceEquals(_modelFactory, value), value, ref _modelFactory) && value != null && ParentData != null)
				{
					value.SetLuminaireDimensions(ParentData);
				}
			}
		}

		public override IEnumerable<IProperty> AvailableProperties
			=> new[] { ModelFactoryIProperty }.Concat(ModelFactory?.DimensionProperties ?? Enumerable.Empty<IProperty>());
	}
}
