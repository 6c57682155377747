using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// The metadata keys of the property controls and tables: how a property is shown, edited
	/// and laid out in a column.
	/// </summary>
	public static class Metadata
	{
		/// <summary>
		/// True shows the editor of the property at once, in place of the viewer that turns into
		/// the editor when clicked.
		/// </summary>
		public static readonly IMetadataKey<string, bool> ShowEditorDirectly = new StringMetadataKey<bool>(nameof(ShowEditorDirectly), false);

		/// <summary>
		/// True lets the editor of the property offer the values suggested by the service of
		/// <see cref="LorsaRa.Common.Metadata.SuggestionsServiceFactory"/>, at most
		/// <see cref="LorsaRa.Common.Metadata.SuggestionsLimit"/> of them.
		/// </summary>
		public static readonly IMetadataKey<string, bool> EnableSuggestions = new StringMetadataKey<bool>(nameof(EnableSuggestions), false);

		/// <summary>
		/// Converts the value to the text shown in viewers, tables and reports.
		/// </summary>
		public static readonly IMetadataKey<string, IValueConverter> ToTextConverter = new StringMetadataKey<IValueConverter>(nameof(ToTextConverter));

		/// <summary>
		/// True shows the property in a table as a plain text column.
		/// </summary>
		public static readonly IMetadataKey<string, bool> UseTextColumn = new StringMetadataKey<bool>(nameof(UseTextColumn), false);

		/// <summary>
		/// The width of the column of the property in a <see cref="PropertyTable"/>.
		/// </summary>
		public static readonly IMetadataKey<string, DataGridLength> PropertyTableColumnWidth = new StringMetadataKey<DataGridLength>(nameof(PropertyTableColumnWidth), DataGridLength.Auto);

		/// <summary>
		/// True (the default) makes the viewer template of the property the cell template of its
		/// table column; false shows the cells through value controls.
		/// </summary>
		public static readonly IMetadataKey<string, bool> DirectViewerTemplateToDataGridColumn = new StringMetadataKey<bool>(nameof(DirectViewerTemplateToDataGridColumn), true);

		/// <summary>
		/// Makes the editor template of the property for the place it is shown in.
		/// </summary>
		public static readonly IMetadataKey<string, Func<DataTemplateInput, DataTemplate>> EditorTemplateAllocator = new StringMetadataKey<Func<DataTemplateInput, DataTemplate>>(nameof(EditorTemplateAllocator));

		/// <summary>
		/// Makes the viewer template of the property for the place it is shown in.
		/// </summary>
		public static readonly IMetadataKey<string, Func<DataTemplateInput, DataTemplate>> ViewerTemplateAllocator = new StringMetadataKey<Func<DataTemplateInput, DataTemplate>>(nameof(ViewerTemplateAllocator));
	}

	/// <summary>
	/// A value of a metadata key in a metadata collection, read as the value for all owners and
	/// contexts; <see cref="SetFor"/> sets it for an owner type and a context.
	/// </summary>
	public readonly struct MetadataValue<T>
	{
		readonly MetadataCollection _metadata;
		readonly IMetadataKey<string, T> _key;

		internal MetadataValue(MetadataCollection metadata, IMetadataKey<string, T> key, T value)
		{
			_metadata = metadata;
			_key = key;
			Value = value;
		}

		public T Value { get; }

		/// <summary>
		/// Sets <paramref name="value"/> for owners of <paramref name="ownerType"/> (all owners when
		/// null) in <paramref name="context"/> (all contexts when null).
		/// </summary>
		public void SetFor(Type ownerType, string context, T value)
		{
			if (_metadata == null)
			{
				throw new InvalidOperationException("The value is not read from a metadata collection.");
			}
			_key.SetValue(_metadata, value, ownerType, context);
		}

		public static implicit operator MetadataValue<T>(T value) => new MetadataValue<T>(null, null, value);

		public static implicit operator T(MetadataValue<T> value) => value.Value;
	}

	/// <summary>
	/// The metadata of the views of a property written as members of its metadata collection;
	/// each member reads and writes the value for all owners and contexts.
	/// </summary>
	public static class MetadataCollectionExtensions
	{
		/// <summary>
		/// The allocator of a key in a collection; the delegates <c>Allocator</c> members hand out
		/// are bound to it, so that <see cref="SetFor"/> knows where to write.
		/// </summary>
		sealed class AllocatorSlot
		{
			readonly MetadataCollection _metadata;
			readonly IMetadataKey<string, Func<DataTemplateInput, DataTemplate>> _key;

			public AllocatorSlot(MetadataCollection metadata, IMetadataKey<string, Func<DataTemplateInput, DataTemplate>> key)
			{
				_metadata = metadata;
				_key = key;
			}

			public void Set(Type ownerType, string context, Func<DataTemplateInput, DataTemplate> value) => _key.SetValue(_metadata, value, ownerType, context);

			/// <summary>
			/// The template the allocator set for the owner and context of <paramref name="input"/>
			/// makes; null where none is set.
			/// </summary>
			public DataTemplate Allocate(DataTemplateInput input)
			{
				Func<DataTemplateInput, DataTemplate> allocator = _key.GetValue(_metadata, input?.Owner, input?.Context);
				return allocator?.Invoke(input);
			}
		}

		extension(MetadataCollection metadata)
		{
			public MetadataValue<DataTemplate> AssigningEditorTemplate
			{
				get => new MetadataValue<DataTemplate>(metadata, WpfMetadata.AssigningEditorTemplate, WpfMetadata.AssigningEditorTemplate[metadata]);
				set => WpfMetadata.AssigningEditorTemplate[metadata] = value.Value;
			}

			public MetadataValue<DataTemplate> ViewerTemplate
			{
				get => new MetadataValue<DataTemplate>(metadata, WpfMetadata.ViewerTemplate, WpfMetadata.ViewerTemplate[metadata]);
				set => WpfMetadata.ViewerTemplate[metadata] = value.Value;
			}

			public DataTemplate EditorTemplate
			{
				get => WpfMetadata.EditorTemplate[metadata];
				set => WpfMetadata.EditorTemplate[metadata] = value;
			}

			public ResourceDictionary Resources
			{
				get => WpfMetadata.Resources[metadata];
				set => WpfMetadata.Resources[metadata] = value;
			}

			public IValueConverter ToTextConverter
			{
				get => Metadata.ToTextConverter[metadata];
				set => Metadata.ToTextConverter[metadata] = value;
			}

			public bool ShowEditorDirectly
			{
				get => Metadata.ShowEditorDirectly[metadata];
				set => Metadata.ShowEditorDirectly[metadata] = value;
			}

			/// <summary>
			/// Reading gives a delegate that runs the allocator set for the owner and context of
			/// its input; <see cref="SetFor"/> on that delegate sets an allocator for an owner type
			/// and a context.
			/// </summary>
			public Func<DataTemplateInput, DataTemplate> EditorTemplateAllocator
			{
				get => new AllocatorSlot(metadata, Metadata.EditorTemplateAllocator).Allocate;
				set => Metadata.EditorTemplateAllocator[metadata] = value;
			}

			/// <summary>
			/// Reading gives a delegate that runs the allocator set for the owner and context of
			/// its input; <see cref="SetFor"/> on that delegate sets an allocator for an owner type
			/// and a context.
			/// </summary>
			public Func<DataTemplateInput, DataTemplate> ViewerTemplateAllocator
			{
				get => new AllocatorSlot(metadata, Metadata.ViewerTemplateAllocator).Allocate;
				set => Metadata.ViewerTemplateAllocator[metadata] = value;
			}
		}

		/// <summary>
		/// Sets <paramref name="value"/> as the allocator for owners of <paramref name="ownerType"/>
		/// (all when null) in <paramref name="context"/> (all when null), in the metadata
		/// <paramref name="allocator"/> was read from.
		/// </summary>
		public static void SetFor(this Func<DataTemplateInput, DataTemplate> allocator, Type ownerType, string context, Func<DataTemplateInput, DataTemplate> value)
		{
			if (!(allocator?.Target is AllocatorSlot slot))
			{
				throw new InvalidOperationException("The allocator is not read from a metadata collection.");
			}
			slot.Set(ownerType, context, value);
		}

		/// <summary>
		/// Shows the property in tables as a plain text column.
		/// </summary>
		public static T SetUseTextColumn<T>(this T property, bool value = true) where T : DynamicProperty
		{
			Metadata.UseTextColumn[property.Metadata] = value;
			return property;
		}

		/// <summary>
		/// Shows the editor of the property at once.
		/// </summary>
		public static T ForceShowEditorDirectly<T>(this T property) where T : DynamicProperty
		{
			Metadata.ShowEditorDirectly[property.Metadata] = true;
			return property;
		}

		/// <summary>
		/// Checks the values entered for the property with <paramref name="rule"/>.
		/// </summary>
		public static T SetValidationRule<T>(this T property, System.Windows.Controls.ValidationRule rule) where T : DynamicProperty
		{
			WpfMetadata.ValidationRule[property.Metadata] = rule;
			return property;
		}

		/// <summary>
		/// Shows the values of the property as the texts <paramref name="converter"/> gives.
		/// </summary>
		public static T SetToTextConverter<T>(this T property, IValueConverter converter) where T : DynamicProperty
		{
			Metadata.ToTextConverter[property.Metadata] = converter;
			return property;
		}
	}

	/// <summary>
	/// The fluent setters of <see cref="MetadataCollectionExtensions"/> for the properties of .NET
	/// properties.
	/// </summary>
	public static class PropertyMetadataExtensions
	{
		/// <summary>
		/// Checks the values entered for the property with <paramref name="rule"/>.
		/// </summary>
		public static P SetValidationRule<P>(this P property, System.Windows.Controls.ValidationRule rule) where P : LorsaRa.Common.PropertyDefinitions.PropertyBase
		{
			WpfMetadata.ValidationRule[property.Metadata] = rule;
			return property;
		}
	}
}
