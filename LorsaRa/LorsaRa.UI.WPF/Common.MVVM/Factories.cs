using LorsaRa.Common.Factories;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// A factory that lets the user choose the object in a view model.
	/// </summary>
	public abstract class UIFactoryMVVM<TViewModel, T> : Factory<T> where TViewModel : class, IViewModel
	{
		protected UIFactoryMVVM(string name, string description = null)
			: base(name, description)
		{
		}

		/// <summary>
		/// The value the created object replaces, if any.
		/// </summary>
		public T OldValue { get; set; }

		protected abstract TViewModel CreateViewModel();

		/// <summary>
		/// The object the user chose in <paramref name="viewModel"/>.
		/// </summary>
		protected abstract T GetSelectedObject(TViewModel viewModel);

		/// <summary>
		/// Shows the view model; the chosen object when the user confirms it.
		/// </summary>
		/// <exception cref="UIFactoryCreateValueCanceledException">The user cancelled the choice.</exception>
		public override T CreateObject()
		{
			TViewModel viewModel = CreateViewModel();
			if (viewModel == null)
			{
				return default;
			}
			try
			{
				if (NavigationService.Current.NavigateTo(viewModel, false) != true)
				{
					throw new UIFactoryCreateValueCanceledException();
				}
				return GetSelectedObject(viewModel);
			}
			finally
			{
				viewModel.Clear();
			}
		}
	}

	/// <summary>
	/// A view model whose window asks it before closing.
	/// </summary>
	public interface IViewModelWithWindowClosingCommand : IViewModel
	{
		/// <summary>
		/// Run when the window is closing; it may cancel the closing.
		/// </summary>
		RelayCommand<System.ComponentModel.CancelEventArgs> WindowClosingCommand { get; }
	}
}
