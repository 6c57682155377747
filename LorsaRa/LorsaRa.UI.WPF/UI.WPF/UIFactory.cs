using System;
using System.Windows;
using System.Windows.Input;
using LorsaRa.Common.Factories;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A factory that lets the user choose the object in a <typeparamref name="TContent"/>
	/// shown in a <typeparamref name="TWindow"/>: the content runs
	/// <see cref="CommandHelper.SelectCommand"/> with the chosen object.
	/// </summary>
	public class UIFactory<TContent, TWindow, T> : Factory<T> where TContent : FrameworkElement, new() where TWindow : Window, new()
	{
		readonly Func<TContent, T> _getResult;
		readonly Func<TContent, bool> _canGetResult;

		public UIFactory(string name, string description = null)
			: base(name, description)
		{
		}

		/// <summary>
		/// A factory whose content holds the chosen object: <paramref name="getResult"/> reads it
		/// when the content runs <see cref="CommandHelper.SelectCommand"/> and
		/// <paramref name="canGetResult"/> allows it.
		/// </summary>
		public UIFactory(string name, Func<TContent, T> getResult, Func<TContent, bool> canGetResult, string description = null)
			: base(name, description)
		{
			_getResult = getResult;
			_canGetResult = canGetResult;
		}

		/// <summary>
		/// The value the created object replaces, if any.
		/// </summary>
		public T OldValue { get; set; }

		public string WindowTitle { get; set; }

		public SizeToContent WindowSizeToContent { get; set; } = SizeToContent.Manual;

		protected virtual TContent CreateContent()
		{
			return new TContent();
		}

		public override T CreateObject()
		{
			TContent content = CreateContent();
			TWindow window = Helper.CreateWindow<TWindow>(content, Helper.GetCurrentWindow(), false, 0, 0, ResizeMode.CanResize, WindowStyle.SingleBorderWindow, WindowSizeToContent, WindowStartupLocation.CenterOwner);
			window.Title = WindowTitle ?? Name;
			T result = default;
			window.CommandBindings.Add(new CommandBinding(CommandHelper.SelectCommand, (s, e) =>
			{
				if (e.Parameter is T selected)
				{
					result = selected;
					window.DialogResult = true;
				}
				else if (_getResult != null && (_canGetResult == null || _canGetResult(content)))
				{
					result = _getResult(content);
					window.DialogResult = true;
				}
			}));
			window.CommandBindings.Add(new CommandBinding(CommandHelper.CancelCommand, (s, e) => window.DialogResult = false));
			return window.ShowDialog() == true ? result : default;
		}
	}
}
