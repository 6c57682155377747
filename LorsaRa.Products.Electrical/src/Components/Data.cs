/*
 * Base data for electrical components. It holds a ShapeDescription, lists it as an extra property,
 * and requires subclasses to supply width, height, depth and port-region logic. Port regions are
 * recomputed in two cases. The first is a ShapeDescription change reaching DoOnPropertyChanged.
 * The second is a sub-change sent by the current ShapeDescription whose property name
 * NeedToUpdatePortRegions accepts. Serialization, cloning and the nested Activator all handle the
 * shape description field. Cloning and the Activator write the field directly and then register it
 * with RegisterSubChange on the resulting object.
 */
namespace LorsaRa.Products.Electrical.Components
{
    using Common;
    using Common.Collections;
    using Common.Events;
    using Common.PropertyDefinitions;
    using Common.XML;
    using Products.Specifications;
    using System;
    using System.Collections.Generic;

    public abstract class Data : Products.Specifications.Data
    {
        #region Properties

        /// <summary>
        /// Created once in the static constructor and appended to AvailableProperties for every
        /// component data instance.
        /// </summary>
        public static readonly IProperty ShapeDescriptionProperty;

        #endregion //Properties

        #region Dependency Properties

        private ShapeDescription _shapeDescription;

        #endregion //Dependency Properties

        #region Abstract

        #region Properties

        /// <summary>
        /// Read by the component Specification.SetToOwner. It copies each dimension to the owner
        /// only when the value is zero or more, so a negative value leaves that owner dimension
        /// unchanged.
        /// </summary>
        public abstract double Width { get; }

        public abstract double Height { get; }

        public abstract double Depth { get; }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// Called here when ShapeDescription is replaced and when a qualifying sub-change arrives
        /// from it. Subclasses do the actual recomputation.
        /// </summary>
        public abstract void UpdatePortRegions();

        /// <summary>
        /// Filters property names from shape description sub-changes. Returning true for a name
        /// makes OnSubChanged call UpdatePortRegions.
        /// </summary>
        protected abstract bool NeedToUpdatePortRegions(string propertyName);

        #endregion //Methods

        #endregion //Abstract

        #region Constructor
        
        static Data()
        {
            ShapeDescriptionProperty = Common.PropertyDefinitions.Helper.PropertyOf<Data>(nameof(ShapeDescription), false, true, new ResourceValue<string>("ShapeDescrtiption"));
        }

        #endregion //Constructor

        #region Properties

        /// <summary>
        /// Props=[Editable,PropertyGroup(Description)]
        /// </summary>
        public ShapeDescription ShapeDescription
        {
            get => _shapeDescription;
            // DoClone and the Activator write _shapeDescription directly instead of going through
            // this setter.
            private set => SetValue(nameof(ShapeDescription), value != _shapeDescription, value, ref _shapeDescription, true);
        }

        /// <summary>
        /// Appends ShapeDescriptionProperty to whatever the base class lists.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(ShapeDescriptionProperty);

        #endregion //Properties

        #region Methods

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // The key must match the "ShapeDescription" literal that the Activator reads back.
            data.AddReferenceType(_shapeDescription, nameof(ShapeDescription));
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            // The base handler runs first. Only a change named ShapeDescription triggers the
            // update, and any other name falls through.
            switch(propertyName)
            {
                case nameof(ShapeDescription):
                    UpdatePortRegions();
                    break;
            }
        }

        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);
            // sender is compared by reference with the current shape description. Sub-changes from
            // other registered objects, such as an actuator's shaft port data, therefore never
            // update port regions here.
            if (sender == ShapeDescription && NeedToUpdatePortRegions(e.PropertyName()))
                UpdatePortRegions();
        }

        protected override object DoClone(object context)
        {
            var result = base.DoClone(context) as Data;
            // The clone gets the result of CloneOrDefault, and RegisterSubChange is then called on
            // the clone rather than on this instance.
            result._shapeDescription = _shapeDescription.CloneOrDefault();
            result.RegisterSubChange(true, result._shapeDescription, nameof(ShapeDescription));
            return result;
        }

        #endregion //Methods

        #region Nested Classes

        /// <summary>
        /// Obj.Custom
        /// </summary>
        public abstract class Activator : Products.Specifications.Data.Activator
        {
            #region Methods

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                var result = item as Data;
                // The as cast leaves the field null when the stored value is missing or isn't a
                // ShapeDescription.
                result._shapeDescription = data.GetPropertyValue("ShapeDescription") as ShapeDescription;
                result.RegisterSubChange(true, result._shapeDescription, nameof(ShapeDescription));
            }

            #endregion //Methods
        }

        #endregion //Nested Classes
    }
}
