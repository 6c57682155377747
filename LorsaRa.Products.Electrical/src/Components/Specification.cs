/*
 * Base specification for electrical components. It narrows Data to component data, lazily builds
 * one 3D appearance factory, and pushes the data's dimensions to the owner. The factory is created
 * on first access to Model3DFactory and is the only appearance factory yielded. Clones clear the
 * cached factory so that each builds its own.
 */
namespace LorsaRa.Products.Electrical.Components
{
    using Common;
    using Specifications;
    using System.Collections.Generic;

    public abstract class Specification : Products.Specifications.SpecificationWithOwnPorts
    {
        #region Dependency Properties

        /// <summary>
        /// Cache for CreateModel3DFactory. It stays null until Model3DFactory is first read and is
        /// cleared in clones.
        /// </summary>
        private IProductAppearanceFactory? _model3DFactory;

        #endregion //Dependency Properties

        #region Abstract

        protected abstract IProductAppearanceFactory CreateModel3DFactory();

        #endregion //Abstract

        #region Properties

        public new Data Data
        {
            get => base.Data as Data;
            set => base.Data = value;
        }

        protected override IEnumerable<IProductAppearanceFactory> AppearanceFactories
        {
            get
            {
                // If CreateModel3DFactory returns null, the cache stays null. The method is then
                // called again on every access and nothing is yielded.
                if (Model3DFactory != null)
                    yield return Model3DFactory;
            }
        }

        protected IProductAppearanceFactory Model3DFactory => _model3DFactory ??= CreateModel3DFactory();

        #endregion //Properties

        #region Methods

        protected override object DoClone(object context)
        {
            var result = (Specification)base.DoClone(context);
            // Clearing the cache makes the clone call CreateModel3DFactory on its first access to
            // Model3DFactory.
            result._model3DFactory = null;
            return result;
        }

        protected override bool SetToOwner(bool updateAppearances)
        {
            base.SetToOwner(updateAppearances);
            var owner = base.Owner;
            var data = Data;
            if (data != null)
            {
                var width = data.Width;
                var height = data.Height;
                var depth = data.Depth;
                // A negative dimension skips that axis while zero is still applied. For example,
                // width 0.6, height -1 and depth 0.3 set the width and depth but keep the owner's
                // height.
                if (width >= 0)
                    owner.SetWidth(width);
                if (height >= 0)
                    owner.SetHeight(height);
                if (depth >= 0)
                    owner.SetDepth(depth);
            }
            // Returns true whether or not Data was set, and ignores the base result.
            return true;
        }

        #endregion //Methods
    }
}
