using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// How a view model is shown when it is navigated to.
	/// </summary>
	public enum NavigationType
	{
		/// <summary>The caller shows the view itself.</summary>
		None,
		/// <summary>A modal window.</summary>
		Dialog,
		/// <summary>A modal window.</summary>
		Modal,
		/// <summary>A small modal window.</summary>
		PopUp,
		/// <summary>Replaces the content of the current dialog until it navigates back.</summary>
		ReplaceDialog,
		/// <summary>A window of its own, not modal.</summary>
		NewWindow,
		/// <summary>A window of its own, not modal.</summary>
		NavigateToWindow,
		/// <summary>The content of the main window until it navigates back.</summary>
		FullPage,
		/// <summary>The content of the main window until it navigates back.</summary>
		Document,
		/// <summary>The content of the main window until it navigates back.</summary>
		Flat,
		/// <summary>The content of the main window until it navigates back.</summary>
		Frame,
		/// <summary>The content of the main window until it navigates back.</summary>
		Circular,
		/// <summary>A modal window.</summary>
		Single,
		/// <summary>A modal window.</summary>
		Data,
		/// <summary>A modal window.</summary>
		Manual,
	}

	/// <summary>
	/// How a view model wants to be shown.
	/// </summary>
	public class NavigationConfiguration
	{
		public NavigationType NavigationType { get; set; } = NavigationType.Dialog;

		/// <summary>
		/// True for the navigation types that show the view model in a window of its own.
		/// </summary>
		public bool IsWindow
		{
			get
			{
				switch (NavigationType)
				{
					case NavigationType.FullPage:
					case NavigationType.Document:
					case NavigationType.Flat:
					case NavigationType.Frame:
					case NavigationType.Circular:
					case NavigationType.ReplaceDialog:
					case NavigationType.None:
						return false;
					default:
						return true;
				}
			}
		}

		/// <summary>
		/// True for the navigation types whose window does not block the caller.
		/// </summary>
		public bool IsModeless => NavigationType == NavigationType.NewWindow || NavigationType == NavigationType.NavigateToWindow;
	}

	public enum BradazaMessageBoxButton
	{
		OK,
		Ok = OK,
		OKCancel,
		YesNo,
		YesNoCancel,
	}

	public enum BradazaMessageBoxImage
	{
		None,
		Error,
		Hand = Error,
		Question,
		Warning,
		Information,
	}

	public enum BradazaMessageBoxResult
	{
		None,
		Undefined = None,
		OK,
		Cancel,
		Yes,
		No,
	}

	/// <summary>
	/// What a message box shows.
	/// </summary>
	public class MessageBoxData
	{
		public MessageBoxData(string message, string caption, BradazaMessageBoxButton button, BradazaMessageBoxImage image, BradazaMessageBoxResult defaultResult = BradazaMessageBoxResult.None)
		{
			Message = message;
			Caption = caption;
			Button = button;
			Image = image;
			DefaultResult = defaultResult;
		}

		public string Message { get; }

		public string Caption { get; }

		public BradazaMessageBoxButton Button { get; }

		public BradazaMessageBoxImage Image { get; }

		public BradazaMessageBoxResult DefaultResult { get; }
	}

	/// <summary>
	/// What a save file dialog asks.
	/// </summary>
	public class SaveDialogData
	{
		public SaveDialogData(string title, string filter, string fileName)
		{
			Title = title;
			Filter = filter;
			FileName = fileName;
		}

		public string Title { get; }

		public string Filter { get; }

		public string FileName { get; }
	}

	/// <summary>
	/// The answer of a save file dialog.
	/// </summary>
	public class SaveDialogResult
	{
		public SaveDialogResult(string path, int filterIndex)
		{
			Path = path;
			FilterIndex = filterIndex;
		}

		public string Path { get; }

		/// <summary>
		/// The index (from 1) of the chosen filter.
		/// </summary>
		public int FilterIndex { get; }
	}

	/// <summary>
	/// What an open file dialog asks.
	/// </summary>
	public class OpenDialogData
	{
		public OpenDialogData(string title, string filter, bool multiselect)
		{
			Title = title;
			Filter = filter;
			Multiselect = multiselect;
		}

		public string Title { get; }

		public string Filter { get; }

		public bool Multiselect { get; }
	}

	/// <summary>
	/// What is dragged.
	/// </summary>
	public enum DragDropOperation
	{
		None,
		Copy,
		Move,
		Link,
	}

	/// <summary>
	/// The data dragged, by format (a type or a name).
	/// </summary>
	public class DataContainer
	{
		readonly Dictionary<string, object> _data = new Dictionary<string, object>();

		public DataContainer()
		{
		}

		/// <summary>
		/// Holds <paramref name="data"/> under the name of its type.
		/// </summary>
		public DataContainer(object data)
		{
			if (data != null)
			{
				SetData(data.GetType().ToString(), data);
			}
		}

		public DataContainer(Type format, object data)
		{
			SetData(format.ToString(), data);
		}

		public IEnumerable<string> Formats => _data.Keys;

		public void SetData(string format, object data)
		{
			_data[format] = data;
		}

		public object GetData(string format)
		{
			return format != null && _data.TryGetValue(format, out object data) ? data : null;
		}

		/// <summary>
		/// The data of the type, or the first data the type can hold.
		/// </summary>
		public object GetData(Type format)
		{
			object data = GetData(format.ToString());
			return data ?? _data.Values.FirstOrDefault(format.IsInstanceOfType);
		}

		public bool GetDataPresent(Type format)
		{
			return GetData(format) != null;
		}

		/// <summary>
		/// The indices of <paramref name="draggedItems"/> in <paramref name="items"/> and the
		/// index of <paramref name="targetItem"/>; null indices and -1 when an item or the target
		/// is not in the list, or when the target is one of the dragged items.
		/// </summary>
		public static void PrepareIndices<T>(IList<T> items, T targetItem, T[] draggedItems, out int[] indices, out int insertIndex)
		{
			indices = null;
			insertIndex = -1;
			if (items == null || draggedItems == null || draggedItems.Length == 0 || targetItem == null || draggedItems.Contains(targetItem))
			{
				return;
			}
			int target = items.IndexOf(targetItem);
			int[] found = draggedItems.Select(d => items.IndexOf(d)).ToArray();
			if (target < 0 || found.Any(i => i < 0))
			{
				return;
			}
			indices = found;
			insertIndex = target;
		}
	}

	/// <summary>
	/// A drag over a view.
	/// </summary>
	public class DragDropEventArgs : EventArgs
	{
		public DragDropEventArgs(DataContainer data, object originalSource, DragDropOperation operation = DragDropOperation.None)
		{
			Data = data;
			OriginalSource = originalSource;
			Operation = operation;
		}

		public DataContainer Data { get; }

		public object OriginalSource { get; }

		/// <summary>
		/// The operation the drop would make, set by the target.
		/// </summary>
		public DragDropOperation Operation { get; set; }
	}

	/// <summary>
	/// A drop on an item (at an index) of a view.
	/// </summary>
	public class DragDropData
	{
		public DragDropData(DataContainer data, object item = null, int index = -1)
		{
			Data = data;
			Item = item;
			Index = index;
		}

		public DataContainer Data { get; }

		/// <summary>
		/// The item dropped on, null when dropped beside the items.
		/// </summary>
		public object Item { get; }

		public int Index { get; }
	}

	/// <summary>
	/// A view model that takes drops: its view hands the drag events to these commands.
	/// </summary>
	public interface IDragDropTarget
	{
		RelayCommand<DragDropEventArgs> DragEnterCommand { get; }

		RelayCommand<DragDropEventArgs> DragLeaveCommand { get; }

		RelayCommand<DragDropEventArgs> DragOverCommand { get; }

		RelayCommand<DragDropData> DragDropCommand { get; }

		/// <summary>
		/// The drop data of a drop event of the view, null when the view model does not take it.
		/// </summary>
		DragDropData CreateDragDropData(EventArgs e);
	}

	/// <summary>
	/// Shows view models, message boxes and file dialogs, and starts drags; the platform
	/// (see LorsaRa.UI.WPF.MVVM.Helper.SetWPFImplementations) gives the implementations.
	/// </summary>
	public interface INavigationService
	{
		bool? NavigateTo(object viewModel, bool? hosted = null, bool throwException = true);

		void SetNavigation<T>(Func<T, bool?> navigation) where T : class;

		void SetNavigation(Type viewModelType, Func<IViewModel, bool?> navigation);

		Func<IViewModel, bool?> GetNavigation(Type viewModelType);
	}

	/// <summary>
	/// The navigation of the application: each view model type may have a navigation of its
	/// own; the others are shown by the default navigation.
	/// </summary>
	public class NavigationService : INavigationService
	{
		readonly Dictionary<Type, Func<IViewModel, bool?>> _navigations = new Dictionary<Type, Func<IViewModel, bool?>>();
		BradazaMessageBoxResult? _forcedMessageBoxResult;

		public static NavigationService Current { get; set; } = new NavigationService();

		/// <summary>
		/// Shows a view model that has no navigation of its own; the second argument tells
		/// whether it is hosted in the main window (null: as its configuration tells).
		/// </summary>
		public Func<IViewModel, bool?, bool?> DefaultNavigation { get; set; }

		/// <summary>
		/// Closes the view of a view model with a result.
		/// </summary>
		public Action<IViewModel, bool?> NavigateBackImplementation { get; set; }

		public Func<MessageBoxData, BradazaMessageBoxResult> ShowMessageBoxImplementation { get; set; }

		public Func<SaveDialogData, SaveDialogResult> ShowSaveDialogImplementation { get; set; }

		public Func<OpenDialogData, string[]> ShowOpenDialogImplementation { get; set; }

		public Action<DataContainer, DragDropOperation> DragStartImplementation { get; set; }

		public Func<int, bool> IsMouseButtonDownImplementation { get; set; }

		/// <summary>
		/// Raised before a view model is shown.
		/// </summary>
		public event EventHandler<ValueEventArgs<IViewModel>> Navigating;

		/// <summary>
		/// Raised after a view model has been shown (for a modal view, once it is closed).
		/// </summary>
		public event EventHandler<NavigatedEventArgs> Navigated;

		public bool? NavigateTo(object viewModel, bool? hosted = null, bool throwException = true)
		{
			if (!(viewModel is IViewModel vm))
			{
				if (throwException)
				{
					throw new ArgumentException("Only view models can be navigated to.", nameof(viewModel));
				}
				return null;
			}
			Navigating?.Invoke(this, new ValueEventArgs<IViewModel>(vm));
			bool? result;
			try
			{
				Func<IViewModel, bool?> navigation = FindNavigation(vm.GetType());
				if (navigation != null)
				{
					result = navigation(vm);
				}
				else if (DefaultNavigation != null)
				{
					result = DefaultNavigation(vm, hosted);
				}
				else
				{
					throw new InvalidOperationException("No navigation for " + vm.GetType());
				}
			}
			catch (Exception e)
			{
				if (throwException)
				{
					throw;
				}
				ApplicationLog.Instance.AddException(e);
				return null;
			}
			Navigated?.Invoke(this, new NavigatedEventArgs(vm, result));
			return result;
		}

		Func<IViewModel, bool?> FindNavigation(Type type)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				if (_navigations.TryGetValue(t, out Func<IViewModel, bool?> navigation) && navigation != null)
				{
					return navigation;
				}
			}
			return null;
		}

		/// <summary>
		/// Closes the view of <paramref name="viewModel"/>; <paramref name="result"/> is what
		/// its <see cref="NavigateTo"/> gives.
		/// </summary>
		public void NavigateBack(IViewModel viewModel, bool? result)
		{
			NavigateBackImplementation?.Invoke(viewModel, result);
		}

		public void SetNavigation<T>(Func<T, bool?> navigation) where T : class
		{
			SetNavigation(typeof(T), navigation == null ? null : vm => navigation(vm as T));
		}

		public void SetNavigation(Type viewModelType, Func<IViewModel, bool?> navigation)
		{
			if (navigation == null)
			{
				_navigations.Remove(viewModelType);
			}
			else
			{
				_navigations[viewModelType] = navigation;
			}
		}

		public Func<IViewModel, bool?> GetNavigation(Type viewModelType)
		{
			return _navigations.TryGetValue(viewModelType, out Func<IViewModel, bool?> navigation) ? navigation : null;
		}

		#region Message boxes and dialogs

		public BradazaMessageBoxResult ShowMessageBox(MessageBoxData data)
		{
			if (_forcedMessageBoxResult.HasValue)
			{
				return _forcedMessageBoxResult.Value;
			}
			if (ShowMessageBoxImplementation == null)
			{
				ApplicationLog.Instance.AddEntry(data.Message);
				return data.DefaultResult;
			}
			return ShowMessageBoxImplementation(data);
		}

		public BradazaMessageBoxResult ShowMessageBox(string message, string caption = null, BradazaMessageBoxButton button = BradazaMessageBoxButton.OK, BradazaMessageBoxImage image = BradazaMessageBoxImage.None, BradazaMessageBoxResult defaultResult = BradazaMessageBoxResult.None)
		{
			return ShowMessageBox(new MessageBoxData(message, caption ?? ApplicationInfo.Instance?.Name, button, image, defaultResult));
		}

		public BradazaMessageBoxResult ShowErrorMessageBox(string message)
		{
			return ShowMessageBox(message, null, BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Error);
		}

		/// <summary>
		/// Makes every message box answer <paramref name="result"/> without being shown (null
		/// shows them again); used where no one can answer, such as while a tutorial plays.
		/// </summary>
		public void SetShowMessageBoxImplementationResult(BradazaMessageBoxResult? result)
		{
			_forcedMessageBoxResult = result;
		}

		/// <summary>
		/// The chosen file, null when the dialog is cancelled.
		/// </summary>
		public SaveDialogResult ShowSaveDialog(SaveDialogData data)
		{
			return ShowSaveDialogImplementation?.Invoke(data);
		}

		/// <summary>
		/// The chosen files, null when the dialog is cancelled.
		/// </summary>
		public string[] ShowOpenDialog(OpenDialogData data)
		{
			return ShowOpenDialogImplementation?.Invoke(data);
		}

		#endregion

		#region Drag and mouse

		public void DragStart(DataContainer data, DragDropOperation operation = DragDropOperation.Copy)
		{
			DragStartImplementation?.Invoke(data, operation);
		}

		public bool IsMouseLeftButtonDown() => IsMouseButtonDownImplementation?.Invoke(0) ?? false;

		public bool IsMouseRightButtonDown() => IsMouseButtonDownImplementation?.Invoke(1) ?? false;

		public bool IsMouseMiddleButtonDown() => IsMouseButtonDownImplementation?.Invoke(2) ?? false;

		#endregion
	}

	public class NavigatedEventArgs : EventArgs
	{
		public NavigatedEventArgs(IViewModel viewModel, bool? result)
		{
			ViewModel = viewModel;
			Result = result;
		}

		public IViewModel ViewModel { get; }

		public bool? Result { get; }
	}
}
