using System;
using System.Windows.Input;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A routed command with a text, a description and input gestures.
	/// </summary>
	public class RoutedUICommandEx : RoutedUICommand
	{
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

		public RoutedUICommandEx(string text, string description, string name, Type ownerType, params InputGesture[] inputGestures)
			: this(text, description, name, ownerType, new InputGestureCollection(inputGestures ?? Array.Empty<InputGesture>()))
		{
		}

		public string Description { get; }
	}

	/// <summary>
	/// The routed commands the controls of the library share.
	/// </summary>
	public static class CommandHelper
	{
		public static readonly RoutedUICommandEx CloseCommand = new RoutedUICommandEx(CommonResources.Close, null, "Close", typeof(CommandHelper));

		public static readonly RoutedUICommandEx AddCommand = new RoutedUICommandEx(CommonResources.Add, null, "Add", typeof(CommandHelper));

		public static readonly RoutedUICommandEx RemoveCommand = new RoutedUICommandEx(CommonResources.Remove, null, "Remove", typeof(CommandHelper), new KeyGesture(Key.Delete));

		public static readonly RoutedUICommandEx CancelCommand = new RoutedUICommandEx(CommonResources.Cancel, null, "Cancel", typeof(CommandHelper), new KeyGesture(Key.Escape));

		public static readonly RoutedUICommandEx SelectCommand = new RoutedUICommandEx(Properties.Resources.Select, null, "Select", typeof(CommandHelper));

		public static readonly RoutedUICommandEx ClipboardCopyCommand = new RoutedUICommandEx(Properties.Resources.Copy, null, "ClipboardCopy", typeof(CommandHelper), new KeyGesture(Key.C, ModifierKeys.Control));
	}
}
