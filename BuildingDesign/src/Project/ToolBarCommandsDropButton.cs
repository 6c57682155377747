/*
 * A toolbar control that holds an array of command/parameter pairs and splits it into a
 * MainCommand and RestCommands for its style and template to bind. SetCommands recomputes both
 * whenever Commands or MainCommandIndex changes. Both are read-only dependency properties, set
 * only inside the class through their keys. The static constructor points the default style key at
 * this type, so WPF looks up a style for it.
 */
using LorsaRa.UI.WPF;
using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign.Project
{
  public class ToolBarCommandsDropButton : Control
  {
    /// <summary>
    /// Defaults to RoutedUICommandEx.ButtonIconStyle; ToolBarCommands.CreateControl sets
    /// ButtonToolbarIconStyle instead.
    /// </summary>
    public static readonly DependencyProperty ButtonStyleProperty = DependencyProperty.Register(nameof (ButtonStyle), typeof (Style), typeof (ToolBarCommandsDropButton), new PropertyMetadata((object) RoutedUICommandEx.ButtonIconStyle));
    public static readonly DependencyProperty CommandsProperty = DependencyProperty.Register(nameof (Commands), typeof (ToolBarCommands.CommandParameterPair[]), typeof (ToolBarCommandsDropButton), new PropertyMetadata(new PropertyChangedCallback(OnCommandsChanged)));
    /// <summary>
    /// Registered read-only, so only the private setter, through this key, can change MainCommand.
    /// </summary>
    internal static readonly DependencyPropertyKey MainCommandPropertyKey = DependencyProperty.RegisterReadOnly(nameof (MainCommand), typeof (ToolBarCommands.CommandParameterPair), typeof (ToolBarCommandsDropButton), new PropertyMetadata());
    public static readonly DependencyProperty MainCommandProperty = ToolBarCommandsDropButton.MainCommandPropertyKey.DependencyProperty;
    public static readonly DependencyProperty MainCommandIndexProperty = DependencyProperty.Register(nameof (MainCommandIndex), typeof (int), typeof (ToolBarCommandsDropButton), new PropertyMetadata((object) 0, new PropertyChangedCallback(OnMainCommandIndexChanged)));
    internal static readonly DependencyPropertyKey RestCommandsPropertyKey = DependencyProperty.RegisterReadOnly(nameof (RestCommands), typeof (ToolBarCommands.CommandParameterPair[]), typeof (ToolBarCommandsDropButton), new PropertyMetadata());
    public static readonly DependencyProperty RestCommandsProperty = ToolBarCommandsDropButton.RestCommandsPropertyKey.DependencyProperty;

    public Style ButtonStyle
    {
      get => (Style) this.GetValue(ToolBarCommandsDropButton.ButtonStyleProperty);
      set => this.SetValue(ToolBarCommandsDropButton.ButtonStyleProperty, (object) value);
    }

    public ToolBarCommands.CommandParameterPair[] Commands
    {
      get => (ToolBarCommands.CommandParameterPair[]) this.GetValue(ToolBarCommandsDropButton.CommandsProperty);
      set => this.SetValue(ToolBarCommandsDropButton.CommandsProperty, (object) value);
    }

    public ToolBarCommands.CommandParameterPair MainCommand
    {
      get => (ToolBarCommands.CommandParameterPair) this.GetValue(ToolBarCommandsDropButton.MainCommandProperty);
      private set => this.SetValue(ToolBarCommandsDropButton.MainCommandPropertyKey, (object) value);
    }

    public int MainCommandIndex
    {
      get => (int) this.GetValue(ToolBarCommandsDropButton.MainCommandIndexProperty);
      set => this.SetValue(ToolBarCommandsDropButton.MainCommandIndexProperty, (object) value);
    }

    public ToolBarCommands.CommandParameterPair[] RestCommands
    {
      get => (ToolBarCommands.CommandParameterPair[]) this.GetValue(ToolBarCommandsDropButton.RestCommandsProperty);
      private set => this.SetValue(ToolBarCommandsDropButton.RestCommandsPropertyKey, (object) value);
    }

    static ToolBarCommandsDropButton() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (ToolBarCommandsDropButton), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (ToolBarCommandsDropButton)));

    private static void OnMainCommandIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ToolBarCommandsDropButton).SetCommands();

    private static void OnCommandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ToolBarCommandsDropButton).SetCommands();

    private void SetCommands()
    {
      if (this.Commands != null && this.Commands.Length != 0)
      {
        int mainCommandIndex = this.MainCommandIndex;
        // The requested index is clamped into range: 5 with 3 commands gives 2, and -1 gives 0.
        int index = mainCommandIndex > this.Commands.Length - 1 ? this.Commands.Length - 1 : mainCommandIndex;
        if (index < 0)
          index = 0;
        this.MainCommand = this.Commands[index];
        // RestCommands is the array from position 1 on, or null when there is one command.
        this.RestCommands = this.Commands.Length > 1 ? this.Commands[1..] : (ToolBarCommands.CommandParameterPair[])null;
      }
      else
      {
        // With no commands, MainCommand becomes the default pair, whose command and parameter are
        // null.
        this.MainCommand = new ToolBarCommands.CommandParameterPair();
        this.RestCommands = (ToolBarCommands.CommandParameterPair[])null;
      }
    }
  }
}
