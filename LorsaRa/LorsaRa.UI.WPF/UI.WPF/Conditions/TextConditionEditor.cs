/*
 * Rebuilds the editor's content in code whenever Condition or SimpleUI changes: a text box bound
 * to the condition's text, plus, unless SimpleUI, two check boxes bound to MatchCase and
 * MatchPart, stacked in a panel. A single ContentPresenter is the only visual child, and measure
 * and arrange pass straight to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common.Conditions;

namespace LorsaRa.UI.WPF.Conditions
{
	/// <summary>
	/// Edits a <see cref="TextCondition"/>: the text searched and, unless <see cref="SimpleUI"/>,
	/// whether the case must match and whether a part of the text is enough.
	/// </summary>
	public class TextConditionEditor : Control
	{
		public static readonly DependencyProperty ConditionProperty = DependencyProperty.Register(nameof(Condition), typeof(TextCondition), typeof(TextConditionEditor),
			new PropertyMetadata(null, (d, e) => ((TextConditionEditor)d).Build()));

		public static readonly DependencyProperty SimpleUIProperty = DependencyProperty.Register(nameof(SimpleUI), typeof(bool), typeof(TextConditionEditor),
			new PropertyMetadata(false, (d, e) => ((TextConditionEditor)d).Build()));

		/// <summary>
		/// The only visual child. Build swaps its content but never replaces the presenter itself.
		/// </summary>
		readonly ContentPresenter _presenter = new ContentPresenter();

		public TextConditionEditor()
		{
			// This registration, together with VisualChildrenCount and GetVisualChild, makes the
			// presenter drawn and hit-tested.
			AddVisualChild(_presenter);
		}

		public TextCondition Condition
		{
			get => (TextCondition)GetValue(ConditionProperty);
			set => SetValue(ConditionProperty, value);
		}

		/// <summary>
		/// True shows only the text.
		/// </summary>
		public bool SimpleUI
		{
			get => (bool)GetValue(SimpleUIProperty);
			set => SetValue(SimpleUIProperty, value);
		}

		void Build()
		{
			TextCondition condition = Condition;
			// With no condition the editor shows nothing, and its old controls are dropped.
			if (condition == null)
			{
				_presenter.Content = null;
				return;
			}
			var text = new TextBox();
			// PropertyChanged writes each keystroke to the condition at once, where a TextBox
			// would otherwise write only when it loses focus.
			text.SetBinding(TextBox.TextProperty, new Binding(nameof(TextCondition.Text)) { Source = condition, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			if (SimpleUI)
			{
				_presenter.Content = text;
				return;
			}
			var matchCase = new CheckBox { Content = Properties.Resources.MatchCase, Margin = new Thickness(0, 2, 0, 0) };
			matchCase.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(TextCondition.MatchCase)) { Source = condition, Mode = BindingMode.TwoWay });
			var matchPart = new CheckBox { Content = Properties.Resources.MatchPart, Margin = new Thickness(0, 2, 0, 0) };
			matchPart.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(TextCondition.MatchPart)) { Source = condition, Mode = BindingMode.TwoWay });
			var panel = new StackPanel();
			panel.Children.Add(text);
			panel.Children.Add(matchCase);
			panel.Children.Add(matchPart);
			_presenter.Content = panel;
		}

		/// <summary>
		/// Always one, matching GetVisualChild, which returns the presenter for any index.
		/// </summary>
		protected override int VisualChildrenCount => 1;

		protected override System.Windows.Media.Visual GetVisualChild(int index) => _presenter;

		protected override Size MeasureOverride(Size constraint)
		{
			_presenter.Measure(constraint);
			return _presenter.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			// The presenter fills the whole size given, and that size is reported back unchanged.
			_presenter.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}
	}
}
