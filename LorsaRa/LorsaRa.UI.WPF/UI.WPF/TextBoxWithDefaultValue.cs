using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A text box that hands its text on as <see cref="TextValue"/> when the user is done with it
	/// (the focus leaves it or Enter is pressed in a single line box) and shows
	/// <see cref="DefaultValue"/> greyed while it holds no text.
	/// </summary>
	public class TextBoxWithDefaultValue : TextBox
	{
		public static readonly DependencyProperty TextValueProperty = DependencyProperty.Register(nameof(TextValue), typeof(string), typeof(TextBoxWithDefaultValue),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextValueChanged));

		public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(nameof(DefaultValue), typeof(string), typeof(TextBoxWithDefaultValue),
			new PropertyMetadata(null, (d, e) => ((TextBoxWithDefaultValue)d).ShowText()));

		public static readonly DependencyProperty SelectAllOnFocusProperty = DependencyProperty.Register(nameof(SelectAllOnFocus), typeof(bool), typeof(TextBoxWithDefaultValue),
			new PropertyMetadata(true));

		bool _showingDefault;

		public TextBoxWithDefaultValue()
		{
			VerticalContentAlignment = VerticalAlignment.Center;
		}

		/// <summary>
		/// The text the user entered; set when the editing ends.
		/// </summary>
		public string TextValue
		{
			get => (string)GetValue(TextValueProperty);
			set => SetValue(TextValueProperty, value);
		}

		/// <summary>
		/// The text shown while <see cref="TextValue"/> is empty.
		/// </summary>
		public string DefaultValue
		{
			get => (string)GetValue(DefaultValueProperty);
			set => SetValue(DefaultValueProperty, value);
		}

		/// <summary>
		/// True selects the whole text when the box gets the keyboard focus.
		/// </summary>
		public bool SelectAllOnFocus
		{
			get => (bool)GetValue(SelectAllOnFocusProperty);
			set => SetValue(SelectAllOnFocusProperty, value);
		}

		static void OnTextValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((TextBoxWithDefaultValue)d).ShowText();
		}

		void ShowText()
		{
			string text = TextValue;
			_showingDefault = string.IsNullOrEmpty(text) && !IsKeyboardFocusWithin && !string.IsNullOrEmpty(DefaultValue);
			if (_showingDefault)
			{
				Text = DefaultValue;
				SetCurrentValue(ForegroundProperty, Brushes.Gray);
			}
			else
			{
				if (Text != (text ?? string.Empty))
				{
					Text = text ?? string.Empty;
				}
				ClearValue(ForegroundProperty);
			}
		}

		/// <summary>
		/// Hands the text on as <see cref="TextValue"/>.
		/// </summary>
		public void Commit()
		{
			if (_showingDefault)
			{
				return;
			}
			if (TextValue != Text)
			{
				TextValue = Text;
			}
			// A converter may write the value back otherwise (such as a number in its format).
			GetBindingExpression(TextValueProperty)?.UpdateTarget();
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (_showingDefault)
			{
				_showingDefault = false;
				Text = string.Empty;
				ClearValue(ForegroundProperty);
			}
			if (SelectAllOnFocus)
			{
				SelectAll();
			}
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			Commit();
			ShowText();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter && !AcceptsReturn)
			{
				Commit();
				SelectAll();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}
	}
}
