using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// Making properties and reading their metadata.
	/// </summary>
	public static class Helper
	{
		#region Making

		/// <summary>
		/// The property <paramref name="name"/> of T.
		/// </summary>
		/// <param name="isWritable">False makes the property read only.</param>
		/// <param name="isAnimatable">Whether the value may be animated.</param>
		/// <param name="resource">The display name: a text, a resource value or a multi culture text.</param>
		/// <param name="metadata">The metadata; null gives new metadata.</param>
		public static PropertyWithDescriptor<T> PropertyOf<T>(string name, bool isWritable = true, bool isAnimatable = false, object resource = null, MetadataCollection metadata = null)
		{
			var property = new PropertyWithDescriptor<T>(name, isWritable, metadata);
			if (resource != null)
			{
				Metadata.Name[property.Metadata] = resource;
			}
			return property;
		}

		/// <summary>
		/// The property of T that <paramref name="expression"/> reads.
		/// </summary>
		public static PropertyWithDescriptor PropertyOf<T>(Expression<Func<T, object>> expression)
		{
			ValidationHelper.ValidateNonNullArgument(expression, nameof(expression));
			Expression body = expression.Body;
			if (body is UnaryExpression unary)
			{
				body = unary.Operand;
			}
			if (!(body is MemberExpression member))
			{
				throw new ArgumentException("The expression must read a property.", nameof(expression));
			}
			return PropertyOf<T>(member.Member.Name);
		}

		/// <summary>
		/// The property <paramref name="name"/> of T, shown read only through its metadata, so that
		/// a copy whose metadata lifts it (an editable column) writes the value.
		/// </summary>
		public static PropertyWithDescriptor PropertyOfReadOnly<T>(string name, object resource = null, MetadataCollection metadata = null)
		{
			var property = PropertyOf<T>(name, true, false, resource, metadata);
			Metadata.IsReadOnly[property.Metadata] = true;
			return property;
		}

		/// <summary>
		/// The property <paramref name="child"/> of the value of <paramref name="parent"/>.
		/// </summary>
		public static SubProperty SubProperty(this IProperty parent, IProperty child, MetadataCollection metadata = null)
		{
			return new SubProperty(parent, child, metadata);
		}

		/// <summary>
		/// The sub properties of the available properties of <paramref name="value"/>, the value of
		/// <paramref name="parent"/>, grouped under the name of the parent.
		/// </summary>
		public static IEnumerable<IProperty> SubPropertiesToGroup(this IProperty parent, IHaveAvailableProperties value)
		{
			if (value?.AvailableProperties == null)
			{
				return Enumerable.Empty<IProperty>();
			}
			object group = Metadata.Name.GetValue(parent.Metadata) ?? parent.Name;
			return value.AvailableProperties.Select(p =>
			{
				var sub = new SubProperty(parent, p);
				Metadata.Group[sub.Metadata] = group;
				return (IProperty)sub;
			}).ToList();
		}

		/// <summary>
		/// A copy of <paramref name="property"/> with metadata of its own.
		/// </summary>
		public static IProperty CloneWithForcedMetadata(this IProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			return property.CloneWithForcedMetadata();
		}

		/// <summary>
		/// Sets a metadata value of <paramref name="property"/> and returns the property.
		/// </summary>
		public static IProperty Meta<TValue>(this IProperty property, IMetadataKey<string, TValue> key, TValue value)
		{
			key.SetValue(property.Metadata, value);
			return property;
		}

		/// <summary>
		/// Sets the display name of <paramref name="property"/> (a resource value, a multi culture
		/// text, or a text naming a resource) and returns the property.
		/// </summary>
		public static P SetName<P>(this P property, object name)
			where P : IProperty
		{
			Metadata.Name[property.Metadata] = name is string resourceName ? new ResourceValue<string>(resourceName) : name;
			return property;
		}

		/// <summary>
		/// Puts <paramref name="property"/> into <paramref name="group"/> (a text, a resource value
		/// or a multi culture text), in <paramref name="context"/> or in all contexts, and returns
		/// the property.
		/// </summary>
		public static P SetGroup<P>(this P property, object group, string context = null)
			where P : IProperty
		{
			Metadata.Group.SetValue(property.Metadata, group, null, context);
			return property;
		}

		/// <summary>
		/// Puts <paramref name="properties"/> into the row <paramref name="rowGroup"/>: an editor
		/// shows them in one row.
		/// </summary>
		public static void SetRowGroup(this IEnumerable<IProperty> properties, object rowGroup)
		{
			foreach (IProperty property in properties)
			{
				Metadata.RowGroup[property.Metadata] = rowGroup;
			}
		}

		public static P SetDescription<P>(this P property, object description)
			where P : IProperty
		{
			Metadata.Description[property.Metadata] = description;
			return property;
		}

		public static P SetIsEnabled<P>(this P property, bool isEnabled = true)
			where P : IProperty
		{
			Metadata.IsEnabled[property.Metadata] = isEnabled;
			return property;
		}

		public static P SetIsReadOnly<P>(this P property, bool isReadOnly = true)
			where P : IProperty
		{
			Metadata.IsReadOnly[property.Metadata] = isReadOnly;
			return property;
		}

		/// <summary>
		/// Lets the user replace the value but not edit the value itself (or, with false, both).
		/// </summary>
		public static P SetIsReadOnly_Value<P>(this P property, bool isReadOnlyValue = true)
			where P : IProperty
		{
			Metadata.IsReadOnlyValue[property.Metadata] = isReadOnlyValue;
			return property;
		}

		public static P SetQuality<P>(this P property, Qualities.IQuality quality)
			where P : IProperty
		{
			Metadata.Quality[property.Metadata] = quality;
			return property;
		}

		public static P SetDisplayQuality<P>(this P property, Qualities.IQuality quality)
			where P : IProperty
		{
			Metadata.DisplayQuality[property.Metadata] = quality;
			return property;
		}

		public static P SetStepChange<P>(this P property, double stepChange)
			where P : IProperty
		{
			Metadata.StepChange[property.Metadata] = stepChange;
			return property;
		}

		public static P SetNumberFormat<P>(this P property, string numberFormat)
			where P : IProperty
		{
			Metadata.NumberFormat[property.Metadata] = numberFormat;
			return property;
		}

		/// <summary>
		/// Copies the metadata of <paramref name="metadata"/> (such as the metadata of a property
		/// of the same meaning) to <paramref name="property"/> and returns the property.
		/// </summary>
		public static P UseMetadata<P>(this P property, MetadataCollection metadata)
			where P : IProperty
		{
			metadata.Flatten().CopyTo(property.Metadata);
			return property;
		}

		/// <summary>
		/// Runs <paramref name="action"/> on the metadata of <paramref name="property"/> and returns
		/// the property.
		/// </summary>
		public static P Do<P>(this P property, Action<MetadataCollection> action)
			where P : IProperty
		{
			action(property.Metadata);
			return property;
		}

		#endregion

		#region Reading

		public static bool TryGetValue(this IProperty property, object owner, out object value)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			return property.TryGetValue(owner, out value);
		}

		/// <summary>
		/// The value type of <paramref name="property"/>, null when it cannot be told without an owner.
		/// </summary>
		public static Type ValueTypeSafe(this IProperty property)
		{
			try
			{
				return property.ValueType(null);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The properties of which <paramref name="property"/> is made: the parents and children of
		/// sub properties, outermost first; <paramref name="includeSelf"/> lists a property that is
		/// not a sub property itself.
		/// </summary>
		public static IEnumerable<IProperty> UnwrapAll(IProperty property, bool includeSelf = true)
		{
			if (property is SubProperty sub)
			{
				foreach (var p in UnwrapAll(sub.Parent, true))
				{
					yield return p;
				}
				foreach (var p in UnwrapAll(sub.Child, true))
				{
					yield return p;
				}
			}
			else if (includeSelf && property != null)
			{
				yield return property;
			}
		}

		/// <summary>
		/// The own name of <paramref name="property"/>: the last part of its dotted name, so that of
		/// the innermost child of a sub property (and of a property that wraps one under its name).
		/// </summary>
		public static string OwnName(this IProperty property) => property.Name.Substring(property.Name.LastIndexOf('.') + 1);

		/// <summary>
		/// The object that owns the innermost property of <paramref name="property"/> read from
		/// <paramref name="item"/>: the item itself for a property that is not a sub property.
		/// </summary>
		public static object GetSubPropertyParentValue(object item, IProperty property)
		{
			while (property is SubProperty sub && item != null)
			{
				if (!sub.Parent.TryGetValue(item, out item))
				{
					return null;
				}
				property = sub.Child;
			}
			return item;
		}

		/// <summary>
		/// The display name of <paramref name="property"/>, its own name when it has none.
		/// </summary>
		public static string NameWithMetadata(this IProperty property, object owner = null, string context = null)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			return Metadata.Text(Metadata.Name.GetValue(property.Metadata, owner, context)) ?? property.OwnName();
		}

		/// <summary>
		/// The display name of <paramref name="property"/> followed by the unit it is shown in,
		/// such as "Height [m]".
		/// </summary>
		public static string NameWithQualityFromMetadata(this IProperty property, object owner = null, string context = null)
		{
			string name = NameWithMetadata(property, owner, context);
			property.Metadata.GetQualityAndDisplayQuality(owner, context, out _, out var displayQuality);
			return string.IsNullOrEmpty(displayQuality?.Shortcut) ? name : $"{name} [{displayQuality.Shortcut}]";
		}

		/// <summary>
		/// The text of the group of <paramref name="property"/>.
		/// </summary>
		public static string GetGroupText(this IProperty property, object owner = null, string context = null)
		{
			return Metadata.GetGroupText(property, owner, context);
		}

		#endregion
	}
}
