using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireGroups
{
    /// <summary>
    /// Base for luminaire group factories; holds the luminaire that created groups receive.
    /// </summary>
    public abstract class LuminaireGroupFactory : Factory<ILuminaireGroup>
    {
        public static readonly IProperty LuminairePropertyProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireGroupFactory>("Luminaire", true, false, (LorsaRa.Common.MetadataCollection) null);
    
        private Luminaire _luminaire;

        public LuminaireGroupFactory(string name, string description = null)
        : base(name, description)
        {
        }

        /// <summary>
        /// Gets or sets the luminaire
        /// </summary>
        public Luminaire Luminaire
        {
            get { return _luminaire; }
            set { SetValue("Luminaire", _luminaire != value, value, _luminaire, () => { _luminaire = value; }, false); }
        }
    }

    public class GridLuminaireGroupOnSurfaceFactory : LuminaireGroupFactory
    {
        public GridLuminaireGroupOnSurfaceFactory()
          : base(Properties.Resources.GridLuminaireGroupOnSurface)
        {
            // Preference is set to 0 for this factory.
            Preference = 0;
        }

        public override ILuminaireGroup CreateObject()
        {
            // The same Luminaire instance is assigned to each group created, not a copy.
            GridLuminaireGroupOnSurface luminaireGroup = GridLuminaireGroupOnSurface.CreateInitialized();
            luminaireGroup.Luminaire = Luminaire;
            return luminaireGroup;
        }
    }
}
