using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// What a template allocator is told of the place its template is for: the property, its
	/// owner, the context of the view, whether the unit is shown and how the template reaches the
	/// value.
	/// </summary>
	public class DataTemplateInput
	{
		readonly string _bindingPath;

		public DataTemplateInput(IProperty property, object owner, string context, bool showQuality, string bindingPath = null)
		{
			Property = property;
			Owner = owner;
			Context = context;
			ShowQuality = showQuality;
			_bindingPath = bindingPath;
		}

		public IProperty Property { get; }

		/// <summary>
		/// The object whose property is shown (or its type, where the template serves all the
		/// rows of a table).
		/// </summary>
		public object Owner { get; }

		/// <summary>
		/// The context of the view, such as the name of the control showing the property.
		/// </summary>
		public string Context { get; }

		/// <summary>
		/// True where the unit of the value is shown beside it.
		/// </summary>
		public bool ShowQuality { get; }

		/// <summary>
		/// The path from the data context of the template to the value, as in the rows of a table
		/// whose data context is the owner; null or empty where the template shows the value of a
		/// <see cref="ValueControl"/> and binds with <see cref="ValueControl.CreateAssigningEditorBinding"/>.
		/// </summary>
		public string GetBindingPath() => _bindingPath;
	}
}
