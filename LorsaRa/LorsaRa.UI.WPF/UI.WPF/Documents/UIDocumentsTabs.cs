using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common.Documents;

namespace LorsaRa.UI.WPF.Documents
{
	/// <summary>
	/// Shows the documents of <see cref="Documents"/> in tabs named by the documents; the tab
	/// chosen is the current document.
	/// </summary>
	public class UIDocumentsTabs : TabControl
	{
		public static readonly DependencyProperty DocumentsProperty = DependencyProperty.Register(nameof(Documents), typeof(LorsaRa.Common.Documents.Documents), typeof(UIDocumentsTabs),
			new PropertyMetadata(null, OnDocumentsChanged));

		public UIDocumentsTabs()
		{
			DisplayMemberPath = nameof(IDocument.Name);
		}

		/// <summary>
		/// The documents shown.
		/// </summary>
		public LorsaRa.Common.Documents.Documents Documents
		{
			get => (LorsaRa.Common.Documents.Documents)GetValue(DocumentsProperty);
			set => SetValue(DocumentsProperty, value);
		}

		static void OnDocumentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var tabs = (UIDocumentsTabs)d;
			tabs.ItemsSource = e.NewValue as System.Collections.IEnumerable;
			if (e.NewValue != null)
			{
				tabs.SetBinding(SelectedItemProperty, new Binding(nameof(LorsaRa.Common.Documents.Documents.Current)) { Source = e.NewValue, Mode = BindingMode.TwoWay });
			}
			else
			{
				BindingOperations.ClearBinding(tabs, SelectedItemProperty);
			}
		}
	}
}
