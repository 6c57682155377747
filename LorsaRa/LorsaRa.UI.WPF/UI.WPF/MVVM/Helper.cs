using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using Microsoft.Win32;
using NavigationService = LorsaRa.Common.MVVM.NavigationService;

namespace LorsaRa.UI.WPF.MVVM
{
	/// <summary>
	/// The WPF side of the view models: their navigation, message boxes and dialogs, view host
	/// templates and drag data.
	/// </summary>
	public static class Helper
	{
		#region Navigation

		/// <summary>
		/// A view model being shown, waiting for its navigation back.
		/// </summary>
		sealed class Navigation
		{
			public Window Window;
			public NavigationWindow Host;
			public Page Page;
			public DispatcherFrame Frame;
			public bool? Result;
			public bool Closed;
		}

		static readonly Dictionary<IViewModel, Navigation> _navigations = new Dictionary<IViewModel, Navigation>();

		/// <summary>
		/// Shows view models in windows and pages of the main window, and message boxes (no longer
		/// answered by a forced result), file dialogs and drags, with WPF.
		/// </summary>
		public static void SetWPFImplementations(this NavigationService navigationService)
		{
			navigationService.DefaultNavigation = Navigate;
			navigationService.NavigateBackImplementation = NavigateBack;
			navigationService.ShowMessageBoxImplementation = ShowMessageBox;
			navigationService.SetShowMessageBoxImplementationResult(null);
			navigationService.ShowSaveDialogImplementation = ShowSaveDialog;
			navigationService.ShowOpenDialogImplementation = ShowOpenDialog;
			navigationService.DragStartImplementation = DragStart;
			navigationService.IsMouseButtonDownImplementation = IsMouseButtonDown;
		}

		static bool? Navigate(IViewModel viewModel, bool? hosted)
		{
			NavigationConfiguration configuration = viewModel.NavigationConfiguration;
			if (configuration.NavigationType == NavigationType.None)
			{
				return null;
			}
			bool inMainWindow = hosted ?? !configuration.IsWindow;
			if (inMainWindow && Application.Current?.MainWindow is NavigationWindow host && host.IsLoaded)
			{
				return NavigateInMainWindow(viewModel, host);
			}
			return NavigateInWindow(viewModel, configuration.IsModeless);
		}

		static bool? NavigateInMainWindow(IViewModel viewModel, NavigationWindow host)
		{
			var navigation = new Navigation { Host = host, Page = new Page { Content = new ViewHost(viewModel) }, Frame = new DispatcherFrame() };
			navigation.Page.SetBinding(Page.TitleProperty, new Binding("WindowTitle") { Source = viewModel, Mode = BindingMode.OneWay });
			_navigations[viewModel] = navigation;
			host.Navigate(navigation.Page);
			Dispatcher.PushFrame(navigation.Frame);
			return navigation.Result;
		}

		static bool? NavigateInWindow(IViewModel viewModel, bool modeless)
		{
			var window = new AutoCenterWindow
			{
				Content = new ViewHost(viewModel),
				SizeToContent = SizeToContent.WidthAndHeight,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				ShowInTaskbar = false,
			};
			window.SetBinding(Window.TitleProperty, new Binding("WindowTitle") { Source = viewModel, Mode = BindingMode.OneWay, FallbackValue = ApplicationInfo.Instance.Name });
			Window owner = WPF.Helper.GetCurrentWindow();
			if (owner != null && owner != window && owner.IsLoaded)
			{
				window.Owner = owner;
			}
			EnsureShortcutsWork(window);
			var navigation = new Navigation { Window = window };
			_navigations[viewModel] = navigation;
			if (viewModel is IViewModelWithWindowClosingCommand closing)
			{
				window.Closing += (s, e) =>
				{
					RelayCommand<System.ComponentModel.CancelEventArgs> command = closing.WindowClosingCommand;
					if (!navigation.Closed && _navigations.ContainsKey(viewModel) && command != null && command.CanExecute(e))
					{
						command.Execute(e);
					}
				};
			}
			window.Closed += (s, e) =>
			{
				navigation.Closed = true;
				_navigations.Remove(viewModel);
			};
			if (modeless)
			{
				window.Show();
				return null;
			}
			window.ShowDialog();
			return navigation.Result;
		}

		static void NavigateBack(IViewModel viewModel, bool? result)
		{
			if (viewModel == null)
			{
				return;
			}
			if (!_navigations.TryGetValue(viewModel, out Navigation navigation))
			{
				// A page shown in the view of a navigated view model (such as a tab of it) closes
				// that view.
				IViewModel shownIn = WPF.Helper.FindViewHost(viewModel, true)?.Parents().OfType<ViewHost>().Select(h => h.ViewModel)
					.FirstOrDefault(v => v != null && _navigations.ContainsKey(v));
				if (shownIn != null)
				{
					NavigateBack(shownIn, result);
					return;
				}
				CloseWindowShowing(viewModel, result);
				return;
			}
			_navigations.Remove(viewModel);
			navigation.Result = result;
			if (navigation.Window != null)
			{
				if (!navigation.Closed)
				{
					navigation.Window.Close();
				}
				return;
			}
			if (navigation.Host != null && navigation.Host.Content == navigation.Page && navigation.Host.CanGoBack)
			{
				navigation.Host.GoBack();
			}
			navigation.Frame.Continue = false;
		}

		/// <summary>
		/// Closes the window that shows <paramref name="viewModel"/> and that another navigation
		/// opened (a plugin's own window), with the result its ShowDialog gives.
		/// </summary>
		static void CloseWindowShowing(IViewModel viewModel, bool? result)
		{
			Window window = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.Content is ViewHost host && host.ViewModel == viewModel);
			if (window == null)
			{
				return;
			}
			try
			{
				// A dialog ends with the result (setting it closes the dialog); a window that is
				// no dialog refuses it and is closed.
				if (result.HasValue)
				{
					window.DialogResult = result;
					return;
				}
			}
			catch (InvalidOperationException)
			{
			}
			window.Close();
		}

		static BradazaMessageBoxResult ShowMessageBox(MessageBoxData data)
		{
			Window owner = WPF.Helper.GetCurrentWindow();
			MessageBoxResult defaultResult = ToMessageBoxResult(data.DefaultResult);
			MessageBoxResult result = owner != null && owner.IsLoaded
				? MessageBox.Show(owner, data.Message, data.Caption ?? string.Empty, ToMessageBoxButton(data.Button), ToMessageBoxImage(data.Image), defaultResult)
				: MessageBox.Show(data.Message, data.Caption ?? string.Empty, ToMessageBoxButton(data.Button), ToMessageBoxImage(data.Image), defaultResult);
			switch (result)
			{
				case MessageBoxResult.OK:
					return BradazaMessageBoxResult.OK;
				case MessageBoxResult.Cancel:
					return BradazaMessageBoxResult.Cancel;
				case MessageBoxResult.Yes:
					return BradazaMessageBoxResult.Yes;
				case MessageBoxResult.No:
					return BradazaMessageBoxResult.No;
				default:
					return BradazaMessageBoxResult.None;
			}
		}

		static MessageBoxButton ToMessageBoxButton(BradazaMessageBoxButton button)
		{
			switch (button)
			{
				case BradazaMessageBoxButton.OKCancel:
					return MessageBoxButton.OKCancel;
				case BradazaMessageBoxButton.YesNo:
					return MessageBoxButton.YesNo;
				case BradazaMessageBoxButton.YesNoCancel:
					return MessageBoxButton.YesNoCancel;
				default:
					return MessageBoxButton.OK;
			}
		}

		static MessageBoxImage ToMessageBoxImage(BradazaMessageBoxImage image)
		{
			switch (image)
			{
				case BradazaMessageBoxImage.Error:
					return MessageBoxImage.Error;
				case BradazaMessageBoxImage.Question:
					return MessageBoxImage.Question;
				case BradazaMessageBoxImage.Warning:
					return MessageBoxImage.Warning;
				case BradazaMessageBoxImage.Information:
					return MessageBoxImage.Information;
				default:
					return MessageBoxImage.None;
			}
		}

		static MessageBoxResult ToMessageBoxResult(BradazaMessageBoxResult result)
		{
			switch (result)
			{
				case BradazaMessageBoxResult.OK:
					return MessageBoxResult.OK;
				case BradazaMessageBoxResult.Cancel:
					return MessageBoxResult.Cancel;
				case BradazaMessageBoxResult.Yes:
					return MessageBoxResult.Yes;
				case BradazaMessageBoxResult.No:
					return MessageBoxResult.No;
				default:
					return MessageBoxResult.None;
			}
		}

		static SaveDialogResult ShowSaveDialog(SaveDialogData data)
		{
			var dialog = new SaveFileDialog { Title = data.Title ?? string.Empty, Filter = data.Filter ?? string.Empty, FileName = data.FileName ?? string.Empty };
			return dialog.ShowDialog(WPF.Helper.GetCurrentWindow()) == true ? new SaveDialogResult(dialog.FileName, dialog.FilterIndex) : null;
		}

		static string[] ShowOpenDialog(OpenDialogData data)
		{
			var dialog = new OpenFileDialog { Title = data.Title ?? string.Empty, Filter = data.Filter ?? string.Empty, Multiselect = data.Multiselect };
			return dialog.ShowDialog(WPF.Helper.GetCurrentWindow()) == true ? dialog.FileNames : null;
		}

		static void DragStart(DataContainer data, DragDropOperation operation)
		{
			var dataObject = new DataObject();
			foreach (string format in data.Formats)
			{
				dataObject.SetData(format, data.GetData(format));
			}
			DependencyObject source = Mouse.DirectlyOver as DependencyObject ?? WPF.Helper.GetCurrentWindow();
			if (source != null)
			{
				DragDrop.DoDragDrop(source, dataObject, ViewHost.ToEffects(operation) | DragDropEffects.Copy);
			}
		}

		static bool IsMouseButtonDown(int button)
		{
			switch (button)
			{
				case 0:
					return Mouse.LeftButton == MouseButtonState.Pressed;
				case 1:
					return Mouse.RightButton == MouseButtonState.Pressed;
				default:
					return Mouse.MiddleButton == MouseButtonState.Pressed;
			}
		}

		/// <summary>
		/// The data of a WPF drag as a data container.
		/// </summary>
		public static DataContainer Convert(this IDataObject data)
		{
			var container = new DataContainer();
			if (data == null)
			{
				return container;
			}
			foreach (string format in data.GetFormats(false))
			{
				try
				{
					container.SetData(format, data.GetData(format));
				}
				catch (Exception e)
				{
					ApplicationLog.Instance.AddException(e);
				}
			}
			return container;
		}

		#endregion

		#region Shortcuts

		/// <summary>
		/// Keeps the keyboard focus in the window, so that the shortcuts of its views work also
		/// when nothing in it has been clicked.
		/// </summary>
		public static void EnsureShortcutsWork(Window window)
		{
			if (window == null)
			{
				return;
			}
			window.Activated += (s, e) => FocusIfNothingFocused(window);
			window.Loaded += (s, e) => FocusIfNothingFocused(window);
			window.PreviewMouseDown += (s, e) =>
			{
				if (!(Keyboard.FocusedElement is DependencyObject focused) || Window.GetWindow(focused) != window)
				{
					window.Dispatcher.BeginInvoke(new Action(() => FocusIfNothingFocused(window)), DispatcherPriority.Input);
				}
			};
		}

		static void FocusIfNothingFocused(Window window)
		{
			if (Keyboard.FocusedElement is DependencyObject focused && Window.GetWindow(focused) == window)
			{
				return;
			}
			window.Focusable = true;
			Keyboard.Focus(window);
		}

		#endregion

		#region View hosts

		/// <summary>
		/// The view model of the nearest view host around <paramref name="element"/> that is of
		/// type <typeparamref name="T"/>.
		/// </summary>
		public static T FindParentViewModel<T>(this DependencyObject element) where T : class
		{
			for (DependencyObject d = element; d != null; d = WPF.Helper.GetParent(d))
			{
				if (d is ViewHost host && host.ViewModel is T viewModel)
				{
					return viewModel;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs the command named <paramref name="commandName"/> of the nearest view host around
		/// <paramref name="element"/> that has it, with the data context of the element as
		/// parameter when it is a <typeparamref name="T"/>.
		/// </summary>
		public static bool FireCommandOnParentViewHost<T>(DependencyObject element, string commandName)
		{
			object parameter = (element as FrameworkElement)?.DataContext is T value ? value : default(T);
			for (DependencyObject d = element; d != null; d = WPF.Helper.GetParent(d))
			{
				if (d is ViewHost host && host.ViewModel?.Commands.FirstOrDefault(commandName) is IRelayCommand command)
				{
					if (!command.CanExecute(parameter))
					{
						return false;
					}
					command.Execute(parameter);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A template of a view host whose view model <paramref name="createViewModel"/> makes
		/// from the value that <paramref name="valueBinding"/> gives, shown with
		/// <paramref name="view"/> (null: the view found for the view model). A view model of the
		/// value made without it gets the value as its model.
		/// </summary>
		public static DataTemplate CreateViewHostTemplate<T>(DataTemplate view, BindingBase valueBinding, Func<ViewHost, T, IViewModel> createViewModel)
		{
			var factory = new FrameworkElementFactory(typeof(ValueViewHost));
			factory.SetValue(ValueViewHost.CreateViewModelProperty, new Func<ViewHost, object, IViewModel>((host, value) =>
			{
				T model = value is T t ? t : default;
				IViewModel viewModel = createViewModel(host, model);
				if (viewModel is SimpleViewModelBase<T> simple && EqualityComparer<T>.Default.Equals(simple.Model, default))
				{
					simple.Model = model;
				}
				return viewModel;
			}));
			if (view != null)
			{
				factory.SetValue(ContentControl.ContentTemplateProperty, view);
			}
			if (valueBinding != null)
			{
				factory.SetBinding(ValueViewHost.ValueProperty, valueBinding);
			}
			return new DataTemplate { VisualTree = factory };
		}

		/// <summary>
		/// A template of a view host, as an assigning editor of a value, whose view model
		/// <paramref name="createViewModel"/> makes from the value.
		/// </summary>
		public static DataTemplate CreateViewHostTemplate<T>(DataTemplate view, Func<ViewHost, T, IViewModel> createViewModel)
		{
			return CreateViewHostTemplate(view, ValueControl.CreateAssigningEditorBinding(), createViewModel);
		}

		/// <summary>
		/// A template of a view host whose view model is made by <paramref name="createViewModel"/>
		/// from the value.
		/// </summary>
		public static DataTemplate CreateViewHostTemplate<T, TViewHost>(DataTemplate view, BindingBase valueBinding, Func<T, IViewModel> createViewModel) where TViewHost : ViewHost
		{
			return CreateViewHostTemplate<T>(view, valueBinding, (host, value) => createViewModel(value));
		}

		/// <summary>
		/// A template of a view host with a <typeparamref name="TViewModel"/> whose model is the
		/// value that <paramref name="valueBinding"/> gives; the changes of the model are written
		/// back to the value.
		/// </summary>
		public static DataTemplate CreateViewHostTemplate<T, TViewModel>(DataTemplate view, BindingBase valueBinding) where TViewModel : SimpleViewModelBase<T>, new()
		{
			var factory = new FrameworkElementFactory(typeof(ValueViewHost));
			factory.SetValue(ValueViewHost.CreateViewModelProperty, new Func<ViewHost, object, IViewModel>((host, value) =>
			{
				if (host.ViewModel is TViewModel existing)
				{
					existing.Model = value is T t0 ? t0 : default;
					return existing;
				}
				var viewModel = new TViewModel { Model = value is T t ? t : default };
				viewModel.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == nameof(SimpleViewModelBase<T>.Model))
					{
						((ValueViewHost)host).WriteBack(viewModel.Model);
					}
				};
				return viewModel;
			}));
			if (view != null)
			{
				factory.SetValue(ContentControl.ContentTemplateProperty, view);
			}
			if (valueBinding != null)
			{
				factory.SetBinding(ValueViewHost.ValueProperty, valueBinding);
			}
			return new DataTemplate { VisualTree = factory };
		}

		/// <summary>
		/// A view host whose view model is made from a bound value.
		/// </summary>
		sealed class ValueViewHost : ViewHost
		{
			public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(ValueViewHost),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

			public static readonly DependencyProperty CreateViewModelProperty = DependencyProperty.Register(nameof(CreateViewModel), typeof(Func<ViewHost, object, IViewModel>), typeof(ValueViewHost),
				new PropertyMetadata(null, OnValueChanged));

			bool _writingBack;

			public object Value
			{
				get => GetValue(ValueProperty);
				set => SetValue(ValueProperty, value);
			}

			public Func<ViewHost, object, IViewModel> CreateViewModel
			{
				get => (Func<ViewHost, object, IViewModel>)GetValue(CreateViewModelProperty);
				set => SetValue(CreateViewModelProperty, value);
			}

			static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
			{
				var host = (ValueViewHost)d;
				if (host._writingBack || host.CreateViewModel == null)
				{
					return;
				}
				if (host.ViewModel != null)
				{
					host.ViewModel.PropertyChanged -= host.OnViewModelPropertyChanged;
				}
				host.ViewModel = host.CreateViewModel(host, host.Value);
				if (host.ViewModel != null)
				{
					host.ViewModel.PropertyChanged += host.OnViewModelPropertyChanged;
				}
			}

			/// <summary>
			/// Writes the model the user changed in the view model back to the value.
			/// </summary>
			void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName == "Model" && sender is IViewModel viewModel && viewModel == ViewModel && !Equals(viewModel.Model, Value))
				{
					WriteBack(viewModel.Model);
				}
			}

			public void WriteBack(object value)
			{
				_writingBack = true;
				try
				{
					Value = value;
				}
				finally
				{
					_writingBack = false;
				}
			}
		}

		#endregion
	}
}
