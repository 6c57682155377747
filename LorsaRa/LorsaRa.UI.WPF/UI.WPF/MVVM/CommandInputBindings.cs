/*
 * Keeps keyboard gestures per command name, either added directly or fetched lazily from
 * GetCommandShortCut and parsed with KeyGestureConverter. _asked records names whose callback
 * lookup is done or skipped, and ClearAllGestures resets both sets so the callback is asked again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using LorsaRa.Common;

namespace LorsaRa.UI.WPF.MVVM
{
	/// <summary>
	/// The keyboard shortcuts of the commands of view models, by command name.
	/// </summary>
	public class CommandInputBindings
	{
		readonly Dictionary<string, List<InputGesture>> _gestures = new Dictionary<string, List<InputGesture>>();
		/// <summary>
		/// A name here is never passed to GetCommandShortCut again, even when the callback threw.
		/// </summary>
		readonly HashSet<string> _asked = new HashSet<string>();

		public static CommandInputBindings Instance { get; } = new CommandInputBindings();

		/// <summary>
		/// Gives the shortcut text (such as "Ctrl+S") of a command that has none added yet; asked
		/// once a command.
		/// </summary>
		public Func<string, string> GetCommandShortCut { get; set; }

		public void AddInputGesture(string commandName, InputGesture gesture)
		{
			if (commandName == null || gesture == null)
			{
				return;
			}
			// Marking the name keeps a later GetInputGestures from adding the callback's shortcut
			// to the explicit gestures.
			_asked.Add(commandName);
			if (!_gestures.TryGetValue(commandName, out List<InputGesture> gestures))
			{
				_gestures[commandName] = gestures = new List<InputGesture>();
			}
			gestures.Add(gesture);
		}

		public void ClearAllGestures()
		{
			_gestures.Clear();
			_asked.Clear();
		}

		public InputGesture[] GetInputGestures(string commandName)
		{
			// HashSet.Add is true only on first sight; a name seen while GetCommandShortCut is
			// null is still marked.
			if (_asked.Add(commandName) && GetCommandShortCut != null)
			{
				string shortCut = null;
				try
				{
					shortCut = GetCommandShortCut(commandName);
					if (!string.IsNullOrEmpty(shortCut) && new KeyGestureConverter().ConvertFromInvariantString(shortCut) is InputGesture gesture)
					{
						if (!_gestures.TryGetValue(commandName, out List<InputGesture> list))
						{
							_gestures[commandName] = list = new List<InputGesture>();
						}
						list.Add(gesture);
					}
				}
				catch (Exception e)
				{
					// shortCut is still null here when the callback itself threw.
					ApplicationLog.Instance.AddEntry("Invalid shortcut " + shortCut + " of " + commandName);
					ApplicationLog.Instance.AddException(e);
				}
			}
			// ToArray hands out a copy; an unknown name gives an empty array.
			return _gestures.TryGetValue(commandName, out List<InputGesture> gestures) ? gestures.ToArray() : Array.Empty<InputGesture>();
		}
	}
}
