using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;

namespace LorsaRa.UI.WPF.Wizard
{
	/// <summary>
	/// Shows a wizard: the page shown by its data above the controls of the wizard (the
	/// <see cref="WizardControlTemplate"/> applied to the data, else a row of the data's commands).
	/// When the wizard ends, the window holding it closes with the result.
	/// </summary>
	public class Wizard : ContentControl
	{
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register(nameof(Data), typeof(IWizardData), typeof(Wizard),
			new PropertyMetadata(null, (d, e) => ((Wizard)d).OnDataChanged((IWizardData)e.OldValue, (IWizardData)e.NewValue)));

		public static readonly DependencyProperty WizardControlTemplateProperty = DependencyProperty.Register(nameof(WizardControlTemplate), typeof(DataTemplate), typeof(Wizard),
			new PropertyMetadata(null, (d, e) => ((Wizard)d)._controls.ContentTemplate = (DataTemplate)e.NewValue ?? DefaultControlsTemplate()));

		readonly ContentPresenter _page = new ContentPresenter();
		readonly ContentPresenter _controls = new ContentPresenter();

		public Wizard()
		{
			var panel = new DockPanel { LastChildFill = true };
			DockPanel.SetDock(_controls, Dock.Bottom);
			_controls.ContentTemplate = DefaultControlsTemplate();
			panel.Children.Add(_controls);
			panel.Children.Add(_page);
			Content = panel;
		}

		public IWizardData Data
		{
			get => (IWizardData)GetValue(DataProperty);
			set => SetValue(DataProperty, value);
		}

		/// <summary>
		/// The view of the controls of the wizard (back, next, finish, cancel), applied to <see cref="Data"/>.
		/// </summary>
		public DataTemplate WizardControlTemplate
		{
			get => (DataTemplate)GetValue(WizardControlTemplateProperty);
			set => SetValue(WizardControlTemplateProperty, value);
		}

		void OnDataChanged(IWizardData oldData, IWizardData newData)
		{
			if (oldData != null)
			{
				oldData.Closed -= OnDataClosed;
			}
			if (newData != null)
			{
				newData.Closed += OnDataClosed;
			}
			_controls.Content = newData;
			BindingOperations.ClearBinding(_page, ContentPresenter.ContentProperty);
			if (newData != null)
			{
				_page.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(IWizardData.CurrentPage)) { Source = newData });
			}
		}

		void OnDataClosed(object sender, ValueEventArgs<bool> e)
		{
			Window window = Window.GetWindow(this);
			if (window == null || window.Content is MVVM.ViewHost host && host.ViewModel == Data)
			{
				// A view model shown by the navigation service is closed by it.
				return;
			}
			try
			{
				// Ends a window shown as a dialog with the result.
				window.DialogResult = e.Value;
				return;
			}
			catch (InvalidOperationException)
			{
			}
			window.Close();
		}

		static DataTemplate DefaultControlsTemplate()
		{
			var template = new DataTemplate();
			var items = new FrameworkElementFactory(typeof(ItemsControl));
			items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(IViewModel.Commands)));
			items.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			items.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(panel));
			var button = new FrameworkElementFactory(typeof(Button));
			button.SetBinding(Button.CommandProperty, new Binding());
			button.SetBinding(ContentControl.ContentProperty, new Binding("Text"));
			button.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
			button.SetValue(FrameworkElement.MinWidthProperty, 75.0);
			items.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = button });
			template.VisualTree = items;
			return template;
		}
	}
}
