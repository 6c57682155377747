using System;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// The keyboard shortcut of a command; two items of the same command are equal.
	/// </summary>
	public class KeyboardShortCutItem : NotifyPropertyChangeSimple, IEquatable<KeyboardShortCutItem>
	{
		string _shortCut;

		public KeyboardShortCutItem(string commandName, string commandText, string group, string shortCut = null)
		{
			CommandName = commandName;
			CommandText = commandText;
			Group = group;
			_shortCut = shortCut;
		}

		public string CommandName { get; }

		public string CommandText { get; }

		/// <summary>
		/// The name of the group the command is listed in.
		/// </summary>
		public string Group { get; }

		/// <summary>
		/// The gesture, such as "Ctrl+S"; null or empty for none.
		/// </summary>
		public string ShortCut
		{
			get => _shortCut;
			set => SetValue(nameof(ShortCut), _shortCut != value, value, ref _shortCut);
		}

		public bool Equals(KeyboardShortCutItem other)
		{
			return other != null && string.Equals(CommandName, other.CommandName, StringComparison.Ordinal);
		}

		public override bool Equals(object obj) => Equals(obj as KeyboardShortCutItem);

		public override int GetHashCode() => CommandName?.GetHashCode() ?? 0;

		public override string ToString() => CommandName + " " + ShortCut;
	}
}
