/*
 * Describes one toolbar slot as an Index and one or more command/parameter pairs, and builds the
 * WPF control for it. A single command gives a Button, a single null command gives a Separator,
 * and several give a ToolBarCommandsDropButton. AreControlEquals tests whether an existing control
 * shows these commands by instance. HasSameCommands compares two slots by command name.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace BuildingDesign.Project
{
  public class ToolBarCommands
  {
    public ToolBarCommands(IRelayCommand command) : this(command, null)
    { }

    /// <summary>
    /// The index defaults to int.MaxValue; a null command makes the slot a separator in
    /// CreateControl.
    /// </summary>
    public ToolBarCommands(IRelayCommand command, object commandParameter) : this(int.MaxValue, command, commandParameter)
    { }

    public ToolBarCommands(int index, IRelayCommand command, object commandParameter)
    {
      this.Index = index;
      this.Commands = new ToolBarCommands.CommandParameterPair[1]
      {
        new ToolBarCommands.CommandParameterPair(command, commandParameter)
      };
    }

    public ToolBarCommands(int index, IRelayCommand[] commands)
    {
      this.Index = index;

      // A null or empty array leaves Commands null, for which CreateControl returns null.
      if (commands is not { Length: > 0 })
      {
        return;
      }

        // Commands given as an array carry no parameter.
        this.Commands = commands
          .Select(c => new ToolBarCommands.CommandParameterPair(c, null))
          .ToArray();
    }

    public int Index { get; }

    public ToolBarCommands.CommandParameterPair[]? Commands { get; }

    public bool AreControlEquals(object control)
    {
      if (control == null)
        return false;
      if (control is Button button)
      {
          // A button matches when the resulting array holds exactly one command and it is the same
          // instance bound to the button.
          var commands = (Commands?
              .Select(c => c.Command))?.NonNull()?.ToArray();
        return commands is { Length: 1 } && commands[0] == button.Command;
      }
      if (control is Separator)
      {
        var commands = Commands?.Select(c => c.Command)?.ToArray();
        // A separator matches only a slot whose single command is null.
        return commands is { Length: 1 } && commands[0] == null;
      }
      // Any control type other than Button, Separator or ToolBarCommandsDropButton throws.
      if (!(control is ToolBarCommandsDropButton commandsDropButton))
        throw new NotImplementedException();
      int? length = commandsDropButton?.Commands.Length;
      int? nullable = Commands?.Length;
      // Both lengths must be present and equal before the commands are compared.
      if (!(length.GetValueOrDefault() == nullable.GetValueOrDefault() & length.HasValue == nullable.HasValue))
        return false;
      if (Commands != null && Commands.Length != 0)
      {
        // Commands are compared by position and by reference, unlike the name-based
        // HasSameCommands.
        for (int index = 0; index < Commands.Length; ++index)
        {
          if (Commands[index].Command != commandsDropButton.Commands[index].Command)
            return false;
        }
      }
      return true;
    }

    public object CreateControl(int index, HashSet<string>? forbiddenCommandNames)
    {
      var commands = Commands;
      if (forbiddenCommandNames is { Count: > 0 } && commands != null)
      {
        // Commands whose Name is in the forbidden set are dropped; if all are dropped, no control
        // is created.
        commands = commands.Where(c => !forbiddenCommandNames.Contains(c.Command?.Name)).ToArray();
      }
      if (commands == null || commands.Length == 0)
        return (object)null;
      if (commands.Length == 1)
      {
        ToolBarCommands.CommandParameterPair commandParameterPair = commands[0];
        if (commandParameterPair.Command == null)
          return (object) new Separator();
        Button button = new Button();
        button.Command = (System.Windows.Input.ICommand) commandParameterPair.Command;
        // The Tag records the position the caller passed in.
        button.Tag = (object) index;
        button.CommandParameter = commandParameterPair.CommandParameter;
        button.Style = RoutedUICommandEx.ButtonIconStyle;
        return (object) button;
      }
      // MainCommandIndex 0 makes the first remaining command the main one.
      return (object) new ToolBarCommandsDropButton()
      {
        Commands = commands,
        Tag = (object) index,
        MainCommandIndex = 0,
        ButtonStyle = RoutedUICommandEx.ButtonToolbarIconStyle
      };
    }

    public bool HasSameCommands(ToolBarCommands other)
    {
      if (other == null)
        return false;
      // Two null arrays count as equal; one null and one non-null do not.
      if (this.Commands == null || other.Commands == null)
        return this.Commands == other.Commands;
      if (this.Commands.Length != other.Commands.Length)
        return false;
    // Matching is by Name and ignores order, so [A, B] and [B, A] match; each command here only
    // needs some command of the same name in the other slot.
    var otherCommands = other.Commands.Select(c => c.Command).ToArray();
      foreach (var command in Commands)
      {
        if (!otherCommands.Any(c => c?.Name == command.Command?.Name))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Null or empty input gives null; otherwise each command becomes its own single-command slot
    /// at index int.MaxValue.
    /// </summary>
    public static ToolBarCommands[] Create(IRelayCommand[] commands) => commands == null || commands.Length == 0 ? null : commands.Select(c => new ToolBarCommands(c)).ToArray();

    /// <summary>
    /// A pair whose Command is null stands for a separator.
    /// </summary>
    public struct CommandParameterPair
    {
      public CommandParameterPair(IRelayCommand command, object parameter)
      {
        this.Command = command;
        this.CommandParameter = parameter;
      }

      public IRelayCommand? Command { get; }

      public object? CommandParameter { get; }
    }
  }
}
