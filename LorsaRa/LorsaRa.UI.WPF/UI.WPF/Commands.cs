/*
 * Gives routed commands a description and input gestures, and builds in code the styles that let
 * buttons and menu items show their command. Each style binds to properties of the element's own
 * Command, so the element needs only its Command set. CommandHelper holds the commands that the
 * library's controls share.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A routed command with a text, a description and input gestures.
	/// </summary>
	public class RoutedUICommandEx : RoutedUICommand
	{
		/// <summary>
		/// A null text falls back to the command name.
		/// </summary>
		public RoutedUICommandEx(string text, string description, string name, Type ownerType)
			: base(text ?? name, name, ownerType)
		{
			Description = description;
		}

		public RoutedUICommandEx(string text, string description, string name, Type ownerType, InputGestureCollection inputGestures)
			: base(text ?? name, name, ownerType, inputGestures)
		{
			Description = description;
		}

		/// <summary>
		/// A null gesture array becomes an empty collection.
		/// </summary>
		public RoutedUICommandEx(string text, string description, string name, Type ownerType, params InputGesture[] inputGestures)
			: this(text, description, name, ownerType, new InputGestureCollection(inputGestures ?? Array.Empty<InputGesture>()))
		{
		}

		public string Description { get; }

		/// <summary>
		/// A button showing the icon of its command (IconStr), the command's text as its tool tip.
		/// </summary>
		public static readonly Style ButtonIconStyle = CreateButtonIconStyle(null);

		/// <summary>
		/// <see cref="ButtonIconStyle"/> without a frame, for the tool bars.
		/// </summary>
		public static readonly Style ButtonToolbarIconStyle = CreateButtonIconStyle(ButtonIconStyle);

		/// <summary>
		/// A menu item showing the text and the input gesture of its command.
		/// </summary>
		public static readonly Style MenuItemStyle = CreateMenuItemStyle();

		/// <summary>
		/// Binds to a path under the element's own Command, for example "Command.Text", resolved on
		/// whatever command object is set.
		/// </summary>
		static Binding CommandBinding(string path) => new Binding("Command." + path) { RelativeSource = RelativeSource.Self };

		/// <summary>
		/// With no base style it builds the icon button. Otherwise it derives the frameless
		/// variant, so ButtonToolbarIconStyle needs ButtonIconStyle to be initialized before it,
		/// which holds because that field comes first in the class.
		/// </summary>
		static Style CreateButtonIconStyle(Style basedOn)
		{
			var style = new Style(typeof(Button), basedOn);
			if (basedOn == null)
			{
				// The content is the command's IconStr. The template shows it with an
				// IconProviderImage whose IconName is bound to that content, which is the
				// template's data context.
				var image = new FrameworkElementFactory(typeof(IconProviderImage));
				image.SetBinding(IconProviderImage.IconNameProperty, new Binding());
				style.Setters.Add(new Setter(ContentControl.ContentProperty, CommandBinding(nameof(LorsaRa.Common.MVVM.IRelayCommand.IconStr))));
				style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = image }));
				style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, CommandBinding(nameof(LorsaRa.Common.MVVM.IRelayCommand.Text))));
			}
			else
			{
				// The derived style keeps the content, the icon template and the tool tip from its
				// base, and only removes the border and the background.
				style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
				style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
			}
			return style;
		}

		static Style CreateMenuItemStyle()
		{
			var style = new Style(typeof(MenuItem));
			// The header and the gesture text both come from the command.
			style.Setters.Add(new Setter(HeaderedItemsControl.HeaderProperty, CommandBinding(nameof(LorsaRa.Common.MVVM.IRelayCommand.Text))));
			style.Setters.Add(new Setter(MenuItem.InputGestureTextProperty, CommandBinding(nameof(LorsaRa.Common.MVVM.IRelayCommand.InputGestureText))));
			return style;
		}
	}

	/// <summary>
	/// The routed commands the controls of the library share.
	/// </summary>
	public static class CommandHelper
	{
		/// <summary>
		/// The texts come from the resources. Only Remove, Cancel and ClipboardCopy carry key
		/// gestures: Delete, Escape and Ctrl+C.
		/// </summary>
		public static readonly RoutedUICommandEx CloseCommand = new RoutedUICommandEx(CommonResources.Close, null, "Close", typeof(CommandHelper));

		public static readonly RoutedUICommandEx AddCommand = new RoutedUICommandEx(CommonResources.Add, null, "Add", typeof(CommandHelper));

		public static readonly RoutedUICommandEx RemoveCommand = new RoutedUICommandEx(CommonResources.Remove, null, "Remove", typeof(CommandHelper), new KeyGesture(Key.Delete));

		public static readonly RoutedUICommandEx CancelCommand = new RoutedUICommandEx(CommonResources.Cancel, null, "Cancel", typeof(CommandHelper), new KeyGesture(Key.Escape));

		public static readonly RoutedUICommandEx SelectCommand = new RoutedUICommandEx(Properties.Resources.Select, null, "Select", typeof(CommandHelper));

		public static readonly RoutedUICommandEx ClipboardCopyCommand = new RoutedUICommandEx(Properties.Resources.Copy, null, "ClipboardCopy", typeof(CommandHelper), new KeyGesture(Key.C, ModifierKeys.Control));
	}
}
