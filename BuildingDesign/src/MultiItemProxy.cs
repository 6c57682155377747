/*
 * Presents several selected objects as one entry in a property browser. The constructor filters
 * the given properties and wraps each kept one in a MultiProperty that shares the item array and
 * the action stack. It then builds a Descriptor around each MultiProperty. GetProperties returns
 * those descriptors, and GetPropertyOwner returns the first item. Values and types are read from
 * the first item, while writes go to every item. Of the ICustomTypeDescriptor members, only
 * GetProperties() and GetPropertyOwner are implemented; the rest throw NotSupportedException.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.PropertyDefinitions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BuildingDesign
{
    /// <summary>
    /// Provides a representation of several objects as a single
    /// entity. When used in the ObjectBrowser, the information
    /// of all the items is merged into one view-model (or item).
    /// </summary>
    public class MultiItemProxy : ICustomTypeDescriptor, IHaveAvailableProperties
    {
        /// <summary>
        /// Metadata flag read for each property in the constructor; a property is merged only when
        /// this key yields true for its metadata.
        /// </summary>
        public static readonly IMetadataKey<string, bool> IsEnabledForMultiItemProxy =
            new StringMetadataKey<bool>("IsEnabledForMultiItemProxy", true);
        //End IsEnabledForMultiItemProxy

        /// <summary>
        /// Props for the object browser control when selecting multiple items.
        /// </summary>
        private PropertyDescriptorCollection _descriptors;
        /// <summary>
        /// The MultiProperty wrappers left after filtering, kept in the order the properties were
        /// passed in.
        /// </summary>
        private List<IProperty> _availableProperties;
        /// <summary>
        /// This array is shared by reference with every MultiProperty and Descriptor, and index 0
        /// is the item that reads are taken from.
        /// </summary>
        private object[] _items;

        #region Constructor

        public MultiItemProxy(object[] items, IProperty[] properties, ActionStack actionStack)
        {
            // items[0] is read below and by every MultiProperty, so an empty items array must not
            // get past these checks.
            ValidationHelper.ValidateNonNullOrEmptyArgument(items, "items");
            ValidationHelper.ValidateNonNullOrEmptyArgument(properties, "properties");
            ValidationHelper.ValidateNonNullArgument(actionStack, "actionStack");

            _items = items;
            _availableProperties = new List<IProperty>(properties.Length);

            foreach (var property in properties)
            {
                // A SubProperty is kept only when its type, as reported for the first item, is a
                // value type: an int sub-property stays and a string one is dropped. Other
                // properties pass whatever their type is.
                if (IsEnabledForMultiItemProxy[property.Metadata])
                {
                    //MS-751, only display sub properties with value type
                    if (!(property is SubProperty) || property.ValueType(items[0]).IsValueType)
                    {
                        _availableProperties.Add(new MultiProperty(property, _items, actionStack));
                    }
                }
            }

            // Each descriptor wraps the MultiProperty, not the raw property, together with the
            // full item array.
            _descriptors = new PropertyDescriptorCollection(
                _availableProperties.Select(p => new Descriptor(p, _items)).ToArray());
        }

        #endregion //Constructor

        #region AvailableProperties Property

        /// <summary>
        /// Gets the collection of IProperty objects merged from the selected items.
        /// </summary>
        public IEnumerable<IProperty> AvailableProperties { get { return _availableProperties; } }

        #endregion //AvailableProperties Property

		#region Items Property

		/// <summary>
		/// Gets the items currently displayed in the object browser.
		/// </summary>
		public IEnumerable<object> Items { get { return _items; } }

		#endregion //Items Property

		#region ICustomTypeDescriptor Members

		public AttributeCollection GetAttributes()
        {
            // Unsupported, like the other members here except GetProperties() and
            // GetPropertyOwner; that includes the GetProperties overload that takes attributes.
            throw new NotSupportedException();
        }

        public string GetClassName()
        {
            throw new NotSupportedException();
        }

        public string GetComponentName()
        {
            throw new NotSupportedException();
        }

        public TypeConverter GetConverter()
        {
            throw new NotSupportedException();
        }

        public EventDescriptor GetDefaultEvent()
        {
            throw new NotSupportedException();
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            throw new NotSupportedException();
        }

        public object GetEditor(Type editorBaseType)
        {
            throw new NotSupportedException();
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            throw new NotSupportedException();
        }

        public EventDescriptorCollection GetEvents()
        {
            throw new NotSupportedException();
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            throw new NotSupportedException();
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // Returns the same collection instance on every call; it is built once in the
            // constructor.
            return _descriptors;
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            //This gets called when we select multiple items.
            //We show all the list items as a single item by acting as a proxy for the entire list.
            return _items.First();
        }

        #endregion //ICustomTypeDescriptor Members
        
        #region MultiProperty Class

        /// <summary>
        /// Exposes one property under its own name and metadata, with MultiItemProxy as the owner
        /// type. Read-only state, value and value type come from the first object, and writes are
        /// applied to every object.
        /// </summary>
        private class MultiProperty : Property
        {
            private ActionStack _actionStack;
            private IProperty _property;
            private object[] _objects;

            public MultiProperty(IProperty property, object[] objects, ActionStack actionStack)
                : base(property.Name, null, typeof(MultiItemProxy), property.Metadata)
            {
                _property = property;
                _objects = objects;
                _actionStack = actionStack;
            }

            protected override object GetDefaultValue(object owner)
            {
                // The default value is asked for the given owner, not for the first object.
                return _property.DefaultValue(owner);
            }

            protected override bool GetIsReadOnly(object owner)
            {
                // Only the first object decides this, whereas Descriptor.IsReadOnly needs every
                // owner to be read-only.
                return _property.IsReadOnly(_objects[0]);
            }

            protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
            {
                // throwExceptionIfNotFound is ignored; the result is whether the first object's
                // value was found.
                return LorsaRa.Common.PropertyDefinitions.Helper.TryGetValue(_property, _objects[0], out value);
            }

            protected override Type GetValueType(object owner)
            {
                return _property.ValueType(_objects[0]);
            }

            protected override void SetValue(object owner, object value)
            {
                IDisposable action = null;

                // For three objects, object 0 is set on its own. At i == 1 a transaction is opened
                // from the last action, so the writes to objects 1 and 2 join it. With one object
                // no transaction opens and action stays null.
                for (int i = 0; i < _objects.Length; ++i)
                {
                    if (i == 1)
                    {
                        // Skip one object that was just set up by the regular action stack 
                        action = _actionStack.BeginTransactionFromLastAction();
                    }
                    _property[_objects[i]] = value;
                }

                // Disposing the transaction ends it after the last object is written; the null
                // check covers the single-object case.
                action?.Dispose();
            }
        }

        #endregion

        #region Descriptor Class

        private class Descriptor : PropertyDescriptor
        {
            private IList<object> _objects;
            private IProperty _property;

            public Descriptor(IProperty property, IList<object> owners)
                : base(property.Name, null)
            {
                _property = property;
                _objects = owners;
            }

            #region Properties

            public override Type ComponentType { get { return typeof(object); } }

            public override bool IsReadOnly
            {
                // True only when every owner reports read-only; one writable owner makes the whole
                // entry writable.
                get { return _objects.All(o => _property.IsReadOnly(o)); }
            }

            public override Type PropertyType { get { return typeof(object); } }

            #endregion

            #region Methods

            public override bool CanResetValue(object component)
            {
                // Returns false so that it agrees with ResetValue, which throws.
                return false;
            }

            public override object GetValue(object component)
            {
                object value;
                // The success flag is ignored, so a failed lookup returns whatever TryGetValue
                // leaves in value.
                LorsaRa.Common.PropertyDefinitions.Helper.TryGetValue(_property, component, out value);

                return value;
            }

            public override void ResetValue(object component)
            {
                throw new NotSupportedException();
            }

            public override void SetValue(object component, object value)
            {
                // Writes the same value to each owner in turn through the wrapped property's
                // indexer.
                foreach (object owner in _objects)
                {
                    _property[owner] = value;
                }
            }

            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }

            #endregion
        }

        #endregion
    }
}
