/*
 * Keys cached luminaire entries by luminaire and wire flag: two keys match only when the flags
 * agree and EqualsWithOther holds.
 */
using System.Linq.Expressions;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.Viewers
{
    public class LuminaireCacheKey : ICacheKey
    {
        private Luminaire _luminaire;
        private bool _wire = false;

        public LuminaireCacheKey(Luminaire luminaire, bool wire)
        {
            _luminaire = luminaire;
            _wire = wire;
        }

        public bool Equals(ICacheKey? other)
        {
            if (other is not LuminaireCacheKey luminaireKeyOther)
                return false;
            return _wire == luminaireKeyOther._wire && _luminaire.EqualsWithOther(luminaireKeyOther._luminaire);
        }

        /// <summary>
        /// Hashes the current type, else the current name, else the luminaire itself; the wire flag
        /// is left out, so a wire key and a solid key for one luminaire share a hash and only
        /// Equals separates them.
        /// </summary>
        public override int GetHashCode()
        {
            if (_luminaire.Type.CurrentOrDefault() is { } type)
                return type.GetHashCode();
            if (_luminaire.Name.CurrentOrDefault() is { } name)
                return name.GetHashCode();
            return _luminaire.GetHashCode();
        }
    }
}
