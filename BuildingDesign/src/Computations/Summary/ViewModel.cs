/*
 * Hosts the summary window. It holds one page view model for each factory the project registers
 * for ISumarryPageViewModel, and each page is linked to the project view model. The window can
 * regenerate all pages at once, clear them, and select a page by its view model type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using BuildingDesign.Project;

namespace BuildingDesign.Computations.Summary
{
	public class ViewModel: WindowViewModelBase<Project.Project>
	{
		#region Private class members

		private IList<ISumarryPageViewModel> _pageViewModels;

		private int _selectedIndex;

		#endregion

		#region Constructors

		public ViewModel(ProjectViewModel projectViewModel)
		{
			ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));

			_pageViewModels = new NotifyChangeList<ISumarryPageViewModel>(false);
			// Pages are created in the order the project's factory provider returns them, and that
			// order sets the page indices SelectedIndex refers to.
			foreach (IFactory factory in projectViewModel.Model.FactoryProvider.FactoriesFor(typeof(ISumarryPageViewModel), true))
			{
				var pageViewModel = factory.CreateObject() as ISumarryPageViewModel;
				pageViewModel.ProjectViewModel = projectViewModel;
				_pageViewModels.Add(pageViewModel);
			}

			_selectedIndex = 0;

			WindowTitle = Properties.Resources.StartComputation;
		}

		#endregion

		#region Public properties

		public IList<ISumarryPageViewModel> PageViewModels
		{
			get { return _pageViewModels; }
		}

		public int SelectedIndex
		{
			get { return _selectedIndex; }
			set { SetValue(nameof(SelectedIndex), _selectedIndex != value, value, ref _selectedIndex); }
		}

		#endregion

		#region Public methods

		public override void Clear()
		{
			base.Clear();

			foreach (ISumarryPageViewModel pageViewModel in _pageViewModels)
				pageViewModel.Clear();
		}

		/// <summary>
		/// Starts every page's regeneration together and completes when all finish. If any page is
		/// already loading, its InvalidOperationException is thrown while the tasks are being
		/// collected.
		/// </summary>
		public Task RegenerateAsync()
		{
			return Task.WhenAll(_pageViewModels.Select(vm => vm.RegenerateAsync()));
		}

		public void SetSelectedIndexFromPageType(Type viewModelType)
		{
			// A null type leaves the current selection unchanged.
			if (viewModelType != null)
				SelectedIndex = _pageViewModels.IndexOf(p => p.IsOfType(viewModelType));
		}

		#endregion

		#region Command implementation

		protected override void InitCommands()
		{
			LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel);
		}

		/// <summary>
		/// Cancel only navigates back; unlike a page's close command, it does not clear any state.
		/// </summary>
		private void OnCancel()
		{
			NavigateBack();
		}

		#endregion
	}
}
