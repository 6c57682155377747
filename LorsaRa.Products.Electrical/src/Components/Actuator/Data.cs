/*
 * Adds shaft port data to component data and carries it through serialization, cloning and
 * deserialization. Serialize writes the field under the name "ShaftPortData", and the nested
 * Activator reads it back under that same name. DoClone and FillProperties both write the field
 * directly and then register it with RegisterSubChange on the object that now holds it.
 */
namespace LorsaRa.Products.Electrical.Components.Actuator
{
    using Common;
    using Common.Events;
    using Common.XML;
    using Products.Specifications;
    using System;

    public abstract class Data : Products.Electrical.Components.Data
    {
        #region Dependency Properties

        private PortData _shaftPortData;

        #endregion //Dependency Properties

        #region Constructor

        public Data()
        {
        }

        #endregion //Constructor

        #region Properties

        public PortData ShaftPortData
        {
            get => _shaftPortData;
            set => SetValue(nameof(ShaftPortData), value != _shaftPortData, value, ref _shaftPortData, true);
        }

        #endregion //Properties

        #region Methods

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // The key written here must match the "ShaftPortData" literal that the Activator
            // reads. Renaming the property without changing that literal loses the value on load.
            data.AddReferenceType(_shaftPortData, nameof(ShaftPortData));
        }

        protected override object DoClone(object context)
        {
            var result = base.DoClone(context) as Data;
            // The clone's field is set from CloneOrDefault on the source's port data.
            // RegisterSubChange is then called on the clone, not on this instance.
            result._shaftPortData = ShaftPortData.CloneOrDefault();
            result.RegisterSubChange(true, result._shaftPortData, nameof(ShaftPortData));
            return result;
        }

        #endregion //Methods

        #region Nested Classes

        /// <summary>
        /// Obj.Custom
        /// </summary>
        public abstract class Activator : Products.Electrical.Components.Data.Activator
        {
            #region Methods

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                var result = item as Data;
                // The as cast leaves the field null when the stored value is missing or isn't a
                // PortData. item is expected to be an actuator Data.
                result._shaftPortData = data.GetPropertyValue("ShaftPortData") as PortData;
                result.RegisterSubChange(true, result._shaftPortData, nameof(ShaftPortData));
            }

            #endregion //Methods
        }

        #endregion //Nested Classes
    }
}
