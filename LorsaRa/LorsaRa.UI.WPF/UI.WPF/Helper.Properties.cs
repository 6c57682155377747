using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Reports;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.UI.WPF.UserSettings;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;

namespace LorsaRa.UI.WPF
{
	public static partial class Helper
	{
		/// <summary>
		/// Writes intervals of doubles as "[from; to]" ("(" and ")" for ends not included) and
		/// reads them back.
		/// </summary>
		public static IValueConverter DoubleIntervalConverter { get; } = new IntervalConverter<double>();

		/// <summary>
		/// Writes intervals of integers as "[from; to]" and reads them back.
		/// </summary>
		public static IValueConverter IntIntervalConverter { get; } = new IntervalConverter<int>();

		/// <summary>
		/// Gives the keyboard focus to the first <typeparamref name="T"/> inside <paramref name="element"/>.
		/// </summary>
		public static bool FocusChild<T>(this DependencyObject element) where T : UIElement
		{
			T child = element?.FindChild<T>();
			if (child == null)
			{
				return false;
			}
			child.Focus();
			return child.IsKeyboardFocusWithin;
		}

		/// <summary>
		/// Adds <paramref name="template"/> to <paramref name="resources"/> as the template of
		/// <paramref name="dataType"/> for all contexts (as its implicit template).
		/// </summary>
		public static void Add(this ResourceDictionary resources, DataTemplate template, Type dataType)
		{
			Add(resources, template, null, dataType);
		}

		/// <summary>
		/// Adds <paramref name="template"/> to <paramref name="resources"/> as the template of each of
		/// <paramref name="dataTypes"/> in <paramref name="context"/>.
		/// </summary>
		public static void Add(this ResourceDictionary resources, DataTemplate template, object context, Type dataType, params Type[] dataTypes)
		{
			Add(resources, template, context, dataType);
			foreach (Type type in dataTypes ?? Array.Empty<Type>())
			{
				Add(resources, template, context, type);
			}
		}

		/// <summary>
		/// Makes the program known to the log: its name, version, system and runtime, and the
		/// arguments it was started with.
		/// </summary>
		public static void InitAppInfo()
		{
			if (ApplicationInfo.ActivationArgs.Length == 0)
			{
				ApplicationInfo.Init(Environment.GetCommandLineArgs().Skip(1).ToArray());
			}
			var assembly = System.Reflection.Assembly.GetEntryAssembly();
			ApplicationLog.Instance.AddEntry($"{ApplicationInfo.Instance.Name} {assembly?.GetName().Version}, {RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription}, {CultureInfo.CurrentUICulture.Name}");
		}

		/// <summary>
		/// Sets the editors of the report settings: the margins offered by their names
		/// (<paramref name="margins"/>), the supported paper sizes, the usable cultures and the
		/// printers of this computer.
		/// </summary>
		public static void InitReportSettingsTemplates(params Tuple<Margin, string>[] margins)
		{
			margins ??= Array.Empty<Tuple<Margin, string>>();
			WpfMetadata.AssigningEditorTemplate[ReportSettingsData.PageMarginProperty.Metadata] = CreateChoiceTemplate(margins, "Item2", "Item1");
			WpfMetadata.ViewerTemplate[ReportSettingsData.PageMarginProperty.Metadata] = CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding
			{
				Mode = BindingMode.OneWay,
				Converter = new DelegateConverter(v => v is Margin margin
					? margins.FirstOrDefault(m => m.Item1.Equals(margin))?.Item2 ?? $"{margin.Left}, {margin.Top}, {margin.Right}, {margin.Bottom}"
					: v),
			});
			WpfMetadata.AssigningEditorTemplate[ReportSettingsData.PageSizeProperty.Metadata] = CreateChoiceTemplate(ReportSettingsData.SupportedPageSizes, nameof(PageSizeWithName.Name), nameof(PageSizeWithName.Size));
			WpfMetadata.ViewerTemplate[ReportSettingsData.PageSizeProperty.Metadata] = CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding
			{
				Mode = BindingMode.OneWay,
				Converter = new DelegateConverter(v => v is PageSize size
					? ReportSettingsData.SupportedPageSizes.FirstOrDefault(s => s.Size.Equals(size))?.Name.ToString() ?? $"{size.Width} x {size.Height}"
					: v),
			});
			WpfMetadata.AssigningEditorTemplate[ReportSettingsData.ReportCultureProperty.Metadata] = CreateChoiceTemplate(CultureSelector.Instance.UsableCultures, nameof(CultureInfo.NativeName), null);
			WpfMetadata.ViewerTemplate[ReportSettingsData.ReportCultureProperty.Metadata] = CreateTemplate<TextBlock>(TextBlock.TextProperty, nameof(CultureInfo.NativeName));
			WpfMetadata.AssigningEditorTemplate[ReportSettingsData.PrinterProperty.Metadata] = CreateChoiceTemplate(GetPrinterNames(), null, null);
		}

		static DataTemplate CreateChoiceTemplate(System.Collections.IEnumerable items, string displayMemberPath, string selectedValuePath)
		{
			Binding binding = ValueControl.CreateAssigningEditorBinding();
			binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
			DataTemplate template = CreateTemplate<ComboBox>(selectedValuePath == null ? Selector.SelectedItemProperty : Selector.SelectedValueProperty, binding);
			template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, items);
			if (displayMemberPath != null)
			{
				template.VisualTree.SetValue(ItemsControl.DisplayMemberPathProperty, displayMemberPath);
			}
			if (selectedValuePath != null)
			{
				template.VisualTree.SetValue(Selector.SelectedValuePathProperty, selectedValuePath);
			}
			return template;
		}

		static string[] GetPrinterNames()
		{
			try
			{
				using (var server = new LocalPrintServer())
				{
					return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }).Select(q => q.FullName).ToArray();
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// Registers the serializators of the types of the library kept in user settings and
		/// documents: keyboard shortcuts and images.
		/// </summary>
		public static void AddXMLSerializators(IWriter writer)
		{
			ValidationHelper.ValidateNonNullArgument(writer, nameof(writer));
			LorsaRa.Common.WPF.Helper.AddXMLSerializators(writer);
			writer.Serializators[typeof(KeyboardShortCutItem)] = new KeyboardShortCutItemSerializator();
		}

		/// <summary>
		/// Registers the activators of the types of the library kept in user settings and
		/// documents: keyboard shortcuts, layouts of grids and tool bars, and images.
		/// </summary>
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			ValidationHelper.ValidateNonNullArgument(activators, nameof(activators));
			LorsaRa.Common.WPF.Helper.AddXMLActivators(version, activators, parsers);
			activators[typeof(KeyboardShortCutItem).ToString()] = new KeyboardShortCutItemSerializator();
			activators.AddListActivator<KeyboardShortCutItem>();
			activators.AddArrayActivator<string>();
			activators.AddArrayActivator<int>();
			activators[typeof(GridSettings).ToString()] = new GridSettings.Activator();
			activators[typeof(ToolBarTraySettings).ToString()] = new ToolBarTraySettings.Activator();
		}

		/// <summary>
		/// Writes and reads keyboard shortcuts.
		/// </summary>
		sealed class KeyboardShortCutItemSerializator : ISerializator, IObjectActivator
		{
			public void Serialize(object item, ISerializationData data)
			{
				var shortcut = (KeyboardShortCutItem)item;
				data.Add(shortcut.CommandName, nameof(KeyboardShortCutItem.CommandName));
				data.Add(shortcut.CommandText, nameof(KeyboardShortCutItem.CommandText));
				data.Add(shortcut.Group, nameof(KeyboardShortCutItem.Group));
				data.Add(shortcut.ShortCut, nameof(KeyboardShortCutItem.ShortCut));
			}

			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new KeyboardShortCutItem(data.GetPropertyValue<string>(nameof(KeyboardShortCutItem.CommandName)), data.GetPropertyValue<string>(nameof(KeyboardShortCutItem.CommandText), null),
					data.GetPropertyValue<string>(nameof(KeyboardShortCutItem.Group), null), data.GetPropertyValue<string>(nameof(KeyboardShortCutItem.ShortCut), null));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
