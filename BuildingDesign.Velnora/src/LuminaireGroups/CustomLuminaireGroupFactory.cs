/*
 * Factory for custom luminaire groups: each CreateObject call builds a new group under the
 * factory's Name, assigns the factory's Luminaire, then calls AddLuminaire on it before returning
 * it.
 */
using LorsaRa.Modelling.Scene;
using BuildingDesign.Velnora.Properties;
using System.Windows;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	public class CustomLuminaireGroupFactory : LuminaireGroupFactory
	{
		public CustomLuminaireGroupFactory()
			: base(Resources.CustomLuminaireGroup, null)
		{
			Preference = 2;
		}

		public override ILuminaireGroup CreateObject()
		{
			CustomLuminaireGroup obj = new CustomLuminaireGroup(Name, null);
			obj.Luminaire = Luminaire;
			obj.AddLuminaire();
			return obj;
		}
	}
}
