using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorsaRa.Common.MVVM;

namespace LorsaRa.UI.WPF.MVVM
{
	/// <summary>
	/// Shows a view model: its view is the data template found for the type of the view model
	/// (or of a base type), else the default view of view models; the commands that have keyboard
	/// shortcuts are bound as input bindings, and the drops of views of
	/// <see cref="IDragDropTarget"/> view models go to their drag commands.
	/// </summary>
	/// <summary>
	/// A view model told which view host shows it.
	/// </summary>
	internal interface IViewHostAware
	{
		ViewHost ViewHost { set; }
	}

	public class ViewHost : ContentControl
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(IViewModel), typeof(ViewHost),
			new PropertyMetadata(null, OnViewModelChanged));

		/// <summary>
		/// The key of the view shown for view models without a data template of their own.
		/// </summary>
		public static readonly ComponentResourceKey DefaultViewModelTemplateKey = new ComponentResourceKey(typeof(ViewHost), "DefaultViewModelTemplate");

		public ViewHost()
		{
			Focusable = false;
			IsTabStop = false;
			ContentTemplateSelector = new ViewModelTemplateSelector();
			DragEnter += OnDragEnter;
			DragOver += OnDragOver;
			DragLeave += OnDragLeave;
			Drop += OnDrop;
		}

		public ViewHost(IViewModel viewModel)
			: this()
		{
			ViewModel = viewModel;
		}

		public IViewModel ViewModel
		{
			get => (IViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var host = (ViewHost)d;
			SetViewHost(e.OldValue, null);
			SetViewHost(e.NewValue, host);
			// The view gets the view model as its data context through the content; the host
			// keeps the one it inherits, the source of a binding of its ViewModel.
			host.Content = e.NewValue;
			host.AllowDrop = e.NewValue is IDragDropTarget;
			host.ResetInputBindings();
		}

		static void SetViewHost(object viewModel, ViewHost host)
		{
			if (viewModel is IViewHostAware aware)
			{
				aware.ViewHost = host;
			}
		}

		/// <summary>
		/// Binds again the keyboard shortcuts of the commands of the view model.
		/// </summary>
		public void ResetInputBindings()
		{
			for (int i = InputBindings.Count - 1; i >= 0; i--)
			{
				if (InputBindings[i] is CommandInputBinding)
				{
					InputBindings.RemoveAt(i);
				}
			}
			IViewModel viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			foreach (IRelayCommand command in viewModel.Commands.ToArray())
			{
				if (command?.Name == null)
				{
					continue;
				}
				InputGesture[] gestures = CommandInputBindings.Instance.GetInputGestures(command.Name);
				foreach (InputGesture gesture in gestures)
				{
					InputBindings.Add(new CommandInputBinding(command, gesture));
				}
				command.InputGestureText = gestures.OfType<KeyGesture>().Select(g => g.GetDisplayStringForCulture(System.Globalization.CultureInfo.CurrentCulture)).FirstOrDefault();
			}
		}

		#region Drag and drop

		void OnDragEnter(object sender, DragEventArgs e)
		{
			if (ViewModel is IDragDropTarget target)
			{
				e.Effects = ToEffects(ExecuteDrag(target.DragEnterCommand, e));
			}
		}

		void OnDragOver(object sender, DragEventArgs e)
		{
			if (ViewModel is IDragDropTarget target)
			{
				e.Effects = ToEffects(ExecuteDrag(target.DragOverCommand, e));
				e.Handled = true;
			}
		}

		void OnDragLeave(object sender, DragEventArgs e)
		{
			if (ViewModel is IDragDropTarget target)
			{
				ExecuteDrag(target.DragLeaveCommand, e);
			}
		}

		void OnDrop(object sender, DragEventArgs e)
		{
			if (ViewModel is IDragDropTarget target)
			{
				DragDropData data = target.CreateDragDropData(e);
				RelayCommand<DragDropData> command = target.DragDropCommand;
				if (data != null && command != null && command.CanExecute(data))
				{
					command.Execute(data);
				}
			}
		}

		static DragDropOperation ExecuteDrag(RelayCommand<DragDropEventArgs> command, DragEventArgs e)
		{
			var args = new DragDropEventArgs(Helper.Convert(e.Data), e.OriginalSource, ToOperation(e.AllowedEffects));
			if (command != null && command.CanExecute(args))
			{
				command.Execute(args);
			}
			return args.Operation;
		}

		static DragDropOperation ToOperation(DragDropEffects effects)
		{
			if ((effects & DragDropEffects.Move) != 0)
			{
				return DragDropOperation.Move;
			}
			if ((effects & DragDropEffects.Copy) != 0)
			{
				return DragDropOperation.Copy;
			}
			return (effects & DragDropEffects.Link) != 0 ? DragDropOperation.Link : DragDropOperation.None;
		}

		internal static DragDropEffects ToEffects(DragDropOperation operation)
		{
			switch (operation)
			{
				case DragDropOperation.Copy:
					return DragDropEffects.Copy;
				case DragDropOperation.Move:
					return DragDropEffects.Move;
				case DragDropOperation.Link:
					return DragDropEffects.Link;
				default:
					return DragDropEffects.None;
			}
		}

		#endregion

		/// <summary>
		/// A key binding of a command of the view model.
		/// </summary>
		sealed class CommandInputBinding : InputBinding
		{
			public CommandInputBinding(ICommand command, InputGesture gesture)
				: base(command, gesture)
			{
			}

			protected override Freezable CreateInstanceCore() => new CommandInputBinding(Command, Gesture);
		}

		/// <summary>
		/// The data template of the type of the view model or of its nearest base type that has
		/// one, else the default view of view models.
		/// </summary>
		sealed class ViewModelTemplateSelector : DataTemplateSelector
		{
			public override DataTemplate SelectTemplate(object item, DependencyObject container)
			{
				if (item == null || !(container is FrameworkElement element))
				{
					return null;
				}
				for (Type type = item.GetType(); type != null && type != typeof(object); type = type.BaseType)
				{
					if (element.TryFindResource(new DataTemplateKey(type)) is DataTemplate template)
					{
						return template;
					}
				}
				return item is IViewModel ? element.TryFindResource(DefaultViewModelTemplateKey) as DataTemplate : null;
			}
		}
	}
}
