using System;
using System.ComponentModel;
using System.Linq;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// Shows the properties with a value set on the object, beside the members of its class, to
	/// bindings by their names (a view binds a switch of a material to the property's path). A
	/// binding finds a member of the class first; only other names come here.
	/// </summary>
	[TypeDescriptionProvider(typeof(DescriptionProvider))]
	public partial class DynamicProperties
	{
		sealed class DescriptionProvider : TypeDescriptionProvider
		{
			public DescriptionProvider() : base(TypeDescriptor.GetProvider(typeof(object)))
			{
			}

			public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance) =>
				instance is DynamicProperties values ? new ValuesDescriptor(base.GetTypeDescriptor(objectType, instance), values) : base.GetTypeDescriptor(objectType, instance);
		}

		sealed class ValuesDescriptor : CustomTypeDescriptor
		{
			readonly DynamicProperties _values;

			public ValuesDescriptor(ICustomTypeDescriptor parent, DynamicProperties values) : base(parent)
			{
				_values = values;
			}

			public override PropertyDescriptorCollection GetProperties()
			{
				PropertyDescriptorCollection members = base.GetProperties();
				var values = _values.GetProperties().Where(p => p.DefaultContextProperty == p && members.Find(p.Name, false) == null).Select(p => new ValueDescriptor(p));
				return new PropertyDescriptorCollection(members.Cast<PropertyDescriptor>().Concat(values).ToArray());
			}
		}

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
