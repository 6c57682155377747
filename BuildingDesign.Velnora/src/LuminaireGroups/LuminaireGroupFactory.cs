using System.Collections.Generic;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireGroups
{
    /// <summary>
    /// Base for luminaire group factories; holds the luminaire that created groups receive. The
    /// project lists them, as node factories, in the luminaire group wizard.
    /// </summary>
    public abstract class LuminaireGroupFactory : BuildingDesign.Node.Factories.Factory
    {
        public static readonly IProperty LuminairePropertyProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireGroupFactory>("Luminaire", true, false, (LorsaRa.Common.MetadataCollection) null);
    
        private Luminaire _luminaire;

        public LuminaireGroupFactory(string name, string description = null)
        : base(Helper.LuminaireGroupSemantic, name, description)
        {
        }

        public override bool IsInteractive => false;

        public override string UserSettingsId => "LuminaireGroupFactory";

        public override string Id => GetType().FullName;

        /// <summary>
        /// The wizard edits the luminaire of the factory, and makes the group again when it changes.
        /// </summary>
        public override IEnumerable<IProperty> NodeProperties => new[] { LuminairePropertyProperty };

        protected override ISceneNode<Vector3> CreateNode() => CreateObject();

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
