using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LorsaRa.Common.WPF
{
	/// <summary>
	/// The metadata keys of the WPF views of properties: templates, converters, validation and
	/// resources of their viewers and editors.
	/// </summary>
	public static class Metadata
	{
		/// <summary>
		/// Checks the values the user enters.
		/// </summary>
		public static readonly IMetadataKey<string, ValidationRule> ValidationRule = new StringMetadataKey<ValidationRule>(nameof(ValidationRule));

		/// <summary>
		/// The template of the editor that assigns a new value to the property; it binds with
		/// <see cref="UI.WPF.ValueControl.CreateAssigningEditorBinding"/>.
		/// </summary>
		public static readonly IMetadataKey<string, DataTemplate> AssigningEditorTemplate = new StringMetadataKey<DataTemplate>(nameof(AssigningEditorTemplate));

		/// <summary>
		/// The template of the editor that edits the value in place.
		/// </summary>
		public static readonly IMetadataKey<string, DataTemplate> EditorTemplate = new StringMetadataKey<DataTemplate>(nameof(EditorTemplate));

		/// <summary>
		/// The template that shows the value.
		/// </summary>
		public static readonly IMetadataKey<string, DataTemplate> ViewerTemplate = new StringMetadataKey<DataTemplate>(nameof(ViewerTemplate));

		/// <summary>
		/// Converts the value of the property to the value shown and edited, and back.
		/// </summary>
		public static readonly IMetadataKey<string, IValueConverter> ValueConverter = new StringMetadataKey<IValueConverter>(nameof(ValueConverter));

		/// <summary>
		/// Resources (templates keyed by type and context) searched first by the views of the property.
		/// </summary>
		public static readonly IMetadataKey<string, ResourceDictionary> Resources = new StringMetadataKey<ResourceDictionary>(nameof(Resources));
	}
}
