using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;

namespace LorsaRa.Data.Project
{
	/// <summary>
	/// The view model of the open projects: a view model for each project document, made by
	/// <see cref="CreateProjectViewModel"/>, and the one of the current project.
	/// </summary>
	public abstract class ProjectsViewModel : DocumentsViewModel
	{
		#region Variables
		private readonly Dictionary<IDocument, IViewModel> _projectViewModels = new Dictionary<IDocument, IViewModel>();
		private IViewModel _currentProjectViewModel;
		#endregion

		#region Properties
		/// <summary>
		/// The view model of the current project; null when no project is open.
		/// </summary>
		public IViewModel CurrentProjectViewModel
		{
			get { return _currentProjectViewModel; }
			private set { SetValue(nameof(CurrentProjectViewModel), _currentProjectViewModel != value, value, ref _currentProjectViewModel); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// The project of the current document; null when no project is open.
		/// </summary>
		public Project GetCurrentProject()
		{
			return Model?.Current?.Data as Project;
		}

		/// <summary>
		/// The view model of <paramref name="project"/>; null when it is not open.
		/// </summary>
		public IViewModel GetProjectViewModel(Project project)
		{
			var document = _projectViewModels.Keys.FirstOrDefault(d => d.Data == project);
			return document != null ? _projectViewModels[document] : null;
		}

		/// <summary>
		/// Makes the view model that shows the project of <paramref name="document"/>.
		/// </summary>
		public abstract IViewModel CreateProjectViewModel(IDocument document);

		public override void Clear()
		{
			foreach (var viewModel in _projectViewModels.Values.ToArray())
			{
				viewModel.Clear();
			}
			_projectViewModels.Clear();
			CurrentProjectViewModel = null;
			base.Clear();
		}

		protected override void OnDocumentAdded(IDocument document)
		{
			base.OnDocumentAdded(document);
			if (document.Data is Project && !_projectViewModels.ContainsKey(document))
			{
				_projectViewModels[document] = CreateProjectViewModel(document);
			}
		}

		protected override void OnDocumentRemoved(IDocument document)
		{
			base.OnDocumentRemoved(document);
			if (_projectViewModels.Remove(document, out IViewModel viewModel))
			{
				if (CurrentProjectViewModel == viewModel)
				{
					CurrentProjectViewModel = null;
				}
				viewModel.Clear();
			}
		}

		protected override void OnCurrentDocumentChanged(IDocument document)
		{
			base.OnCurrentDocumentChanged(document);
			CurrentProjectViewModel = document != null && _projectViewModels.TryGetValue(document, out IViewModel viewModel) ? viewModel : null;
		}
		#endregion
	}
}
