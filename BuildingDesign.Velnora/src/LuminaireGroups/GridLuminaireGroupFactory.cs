/*
 * Factory for grid luminaire groups: CreateObject starts from
 * GridLuminaireGroup.CreateInitialized, sets a one-by-one grid with steps of 1.0 in both
 * directions, and assigns the factory's Luminaire. Its Preference is 1, against 2 for the custom
 * factory.
 */
using LorsaRa.Modelling.Scene;
using BuildingDesign.Velnora.Properties;
using System.Windows;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	public class GridLuminaireGroupFactory : LuminaireGroupFactory
	{
		public GridLuminaireGroupFactory()
			: base(Resources.GridLuminaireGroup, null)
		{
			Preference = 1;
		}

		public override ILuminaireGroup CreateObject()
		{
			GridLuminaireGroup gridLuminaireGroup = GridLuminaireGroup.CreateInitialized();
			gridLuminaireGroup.WidthCount = 1;
			gridLuminaireGroup.DepthCount = 1;
			gridLuminaireGroup.WidthStep = 1.0;
			gridLuminaireGroup.DepthStep = 1.0;
			gridLuminaireGroup.Luminaire = Luminaire;
			return gridLuminaireGroup;
		}
	}
}
