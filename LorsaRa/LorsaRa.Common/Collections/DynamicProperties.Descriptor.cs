using System;
using System.ComponentModel;
using System.Linq;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// Shows the properties with a value set on the object, beside the members of its class, to
	/// bindings by their names (a view binds a switch of a material to the property's path).
	/// </summary>
	public partial class DynamicProperties : ICustomTypeDescriptor
	{
		AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes(this, true);

		string ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName(this, true);

		string ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName(this, true);

		TypeConverter ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter(this, true);

		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(this, true);

		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(this, true);

		object ICustomTypeDescriptor.GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(this, editorBaseType, true);

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents(this, true);

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) => TypeDescriptor.GetEvents(this, attributes, true);

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() => ((ICustomTypeDescriptor)this).GetProperties(null);

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			var members = TypeDescriptor.GetProperties(this, attributes, true).Cast<PropertyDescriptor>().ToList();
			var values = GetProperties().Where(p => p.DefaultContextProperty == p && members.All(m => m.Name != p.Name)).Select(p => new ValueDescriptor(p));
			return new PropertyDescriptorCollection(members.Concat(values).ToArray());
		}

		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) => this;

		/// <summary>
		/// Reads and writes the value of one property of a <see cref="DynamicProperties"/>.
		/// </summary>
		sealed class ValueDescriptor : PropertyDescriptor
		{
			readonly DynamicProperty _property;

			public ValueDescriptor(DynamicProperty property) : base(property.Name, null)
			{
				_property = property;
			}

			public override Type ComponentType => typeof(DynamicProperties);

			public override bool IsReadOnly => false;

			public override Type PropertyType => _property.ValueType;

			public override bool CanResetValue(object component) => false;

			public override object GetValue(object component) => ((DynamicProperties)component)[_property];

			public override void ResetValue(object component)
			{
			}

			public override void SetValue(object component, object value) => ((DynamicProperties)component)[_property] = value;

			public override bool ShouldSerializeValue(object component) => false;
		}
	}
}
