using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF.MVVM;
using CommonResources = LorsaRa.Common.Properties.Resources;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;

namespace LorsaRa.Common.Documents
{
	/// <summary>
	/// The view model of the open documents: new, open, save and close, the documents opened
	/// lately, and the title of the main window naming the current document.
	/// </summary>
	public class DocumentsViewModel : SimpleViewModelBase<Documents>
	{
		#region Variables
		private string _windowTitle;
		private IDocument _observedDocument;
		#endregion

		#region Constructors
		public DocumentsViewModel()
			: this(new Documents())
		{
		}

		public DocumentsViewModel(Documents documents)
			: base(documents)
		{
			Attach(documents, true);
			UpdateWindowTitle();
		}
		#endregion

		#region Properties
		/// <summary>
		/// The title of the main window: the application name and the name of the current
		/// document, marked with a star while it has unsaved changes.
		/// </summary>
		public string WindowTitle
		{
			get { return _windowTitle; }
			private set { SetValue(nameof(WindowTitle), _windowTitle != value, value, ref _windowTitle); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// The file name of <paramref name="document"/> without its extension, or its name while it
		/// is not stored.
		/// </summary>
		public string GetFileName(IDocument document)
		{
			if (document == null)
			{
				return null;
			}
			return document.Uri != null ? Path.GetFileNameWithoutExtension(document.Uri.LocalPath) : document.Name;
		}

		/// <summary>
		/// Opens the documents named on the command line.
		/// </summary>
		public void ProcessCommandLine()
		{
			var files = ApplicationInfo.ActivationArgs.Where(a => !string.IsNullOrEmpty(a) && File.Exists(a)).ToArray();
			if (files.Length > 0)
			{
				Open(files.Select(f => new Uri(Path.GetFullPath(f))));
			}
		}

		/// <summary>
		/// Creates a new document and makes it current.
		/// </summary>
		public void New()
		{
			try
			{
				Model.New();
			}
			catch (Exception exception)
			{
				ShowError(exception);
			}
		}

		/// <summary>
		/// Asks for the files and opens them.
		/// </summary>
		public void Open()
		{
			string[] files = NavigationService.Current.ShowOpenDialog(new OpenDialogData(CommonResources.UIDocuments_OpenCommand, CreateFilter(true), true));
			if (files.IsNullOrEmpty())
			{
				return;
			}
			Open(files.Select(f => new Uri(f)));
		}

		void Open(IEnumerable<Uri> uris)
		{
			foreach (var uri in uris)
			{
				try
				{
					Model.Open(false, new[] { uri });
				}
				catch (Exception exception)
				{
					ShowError(exception);
				}
			}
		}

		/// <summary>
		/// Saves <paramref name="document"/> where it is stored, or asks where when it is not.
		/// </summary>
		/// <returns>False when the document was not saved.</returns>
		public bool Save(IDocument document)
		{
			if (document == null)
			{
				return false;
			}
			if (document.Uri == null)
			{
				return SaveAs(document);
			}
			return Save(document, document.Uri);
		}

		/// <summary>
		/// Asks where to save <paramref name="document"/> and saves it there.
		/// </summary>
		/// <returns>False when the document was not saved.</returns>
		public bool SaveAs(IDocument document)
		{
			if (document == null)
			{
				return false;
			}
			var result = NavigationService.Current.ShowSaveDialog(new SaveDialogData(CommonResources.UIDocuments_SaveAsCommand, CreateFilter(false, document.Factory), GetFileName(document)));
			if (result == null || string.IsNullOrEmpty(result.Path))
			{
				return false;
			}
			return Save(document, new Uri(result.Path));
		}

		bool Save(IDocument document, Uri uri)
		{
			try
			{
				Model.Save(document, uri);
				return true;
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				NavigationService.Current.ShowErrorMessageBox(CommonResources.Documents_SaveFailed + Environment.NewLine + exception.Message);
				return false;
			}
		}

		/// <summary>
		/// Closes the documents before the main window closes; the closing is cancelled when one
		/// of them stays open.
		/// </summary>
		public virtual void OnMainWindowClosing(object sender, CancelEventArgs e)
		{
			if (e.Cancel)
			{
				return;
			}
			if (!OnCanCloseAll() || !Model.CloseAll())
			{
				e.Cancel = true;
			}
		}

		public override void Clear()
		{
			Attach(Model, false);
			ObserveDocument(null);
			base.Clear();
		}

		/// <summary>
		/// Adds the default keyboard shortcuts of the document commands.
		/// </summary>
		protected void InitCommandShortcuts()
		{
			CommandInputBindings.Instance.AddInputGesture("New", new KeyGesture(Key.N, ModifierKeys.Control));
			CommandInputBindings.Instance.AddInputGesture("Open", new KeyGesture(Key.O, ModifierKeys.Control));
			CommandInputBindings.Instance.AddInputGesture("Save", new KeyGesture(Key.S, ModifierKeys.Control));
			CommandInputBindings.Instance.AddInputGesture("SaveAs", new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
			CommandInputBindings.Instance.AddInputGesture("Close", new KeyGesture(Key.F4, ModifierKeys.Control));
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(New, () => Model != null && Model.Factories.Count > 0, "New", CommonResources.UIDocuments_NewCommand, "New");
			Commands.Add(Open, () => Model != null && Model.Factories.Count > 0, "Open", CommonResources.UIDocuments_OpenCommand, "Open");
			Commands.Add<Uri>(uri => Open(new[] { uri }), uri => uri != null, "OpenRecent", CommonResources.UIDocumentsRecentMenuItem_Header, "Open");
			Commands.Add(() => Save(Model.Current), () => Model?.Current != null, "Save", CommonResources.UIDocuments_SaveCommand, "Save");
			Commands.Add(() => SaveAs(Model.Current), () => Model?.Current != null, "SaveAs", CommonResources.UIDocuments_SaveAsCommand, "SaveAs");
			Commands.Add(OnSaveAll, () => Model != null && Model.Any(d => d.IsChanged), "SaveAll", CommonResources.UIDocuments_SaveAllCommand, "SaveAll");
			Commands.Add(() => { Model.Close(Model.Current); }, () => Model?.Current != null && OnCanClose(Model.Current), "Close", CommonResources.Close, "Close");
			Commands.Add(() => { Model.CloseAll(); }, () => Model != null && Model.Count > 0 && OnCanCloseAll(), "CloseAll");
			Commands.Add(() => { Model.CloseAllButCurrent(); }, () => Model != null && Model.Count > 1 && OnCanCloseAllButCurrent(), "CloseAllButCurrent");
		}

		void OnSaveAll()
		{
			foreach (var document in Model.Where(d => d.IsChanged).ToArray())
			{
				if (!Save(document))
				{
					return;
				}
			}
		}

		/// <summary>
		/// Whether <paramref name="document"/> may be closed now.
		/// </summary>
		protected virtual bool OnCanClose(IDocument document)
		{
			return document != null;
		}

		/// <summary>
		/// Whether all the documents may be closed now.
		/// </summary>
		protected virtual bool OnCanCloseAll()
		{
			return Model == null || Model.All(OnCanClose);
		}

		/// <summary>
		/// Whether all the documents but the current one may be closed now.
		/// </summary>
		protected virtual bool OnCanCloseAllButCurrent()
		{
			return Model == null || Model.Where(d => !Equals(d, Model.Current)).All(OnCanClose);
		}

		/// <summary>
		/// Called for each document added to the documents.
		/// </summary>
		protected virtual void OnDocumentAdded(IDocument document)
		{
		}

		/// <summary>
		/// Called for each document removed from the documents.
		/// </summary>
		protected virtual void OnDocumentRemoved(IDocument document)
		{
		}

		/// <summary>
		/// Called when the current document changed.
		/// </summary>
		protected virtual void OnCurrentDocumentChanged(IDocument document)
		{
		}

		protected override void OnModelChanged(Documents newValue, Documents oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			Attach(oldValue, false);
			Attach(newValue, true);
			ObserveDocument(newValue?.Current);
			UpdateWindowTitle();
		}

		void Attach(Documents documents, bool attach)
		{
			if (documents == null)
			{
				return;
			}
			if (attach)
			{
				documents.CloseQuery = QueryClose;
				documents.CollectionChanged += OnDocumentsChanged;
				documents.PropertyChanged += OnDocumentsPropertyChanged;
				foreach (var document in documents)
				{
					OnDocumentAdded(document);
				}
			}
			else
			{
				if (documents.CloseQuery == QueryClose)
				{
					documents.CloseQuery = null;
				}
				documents.CollectionChanged -= OnDocumentsChanged;
				documents.PropertyChanged -= OnDocumentsPropertyChanged;
			}
		}

		/// <summary>
		/// Asks whether the changes of <paramref name="document"/> are to be saved before it closes.
		/// </summary>
		bool QueryClose(IDocument document)
		{
			if (!OnCanClose(document))
			{
				return false;
			}
			if (!document.IsChanged)
			{
				return true;
			}
			Model.Current = document;
			var answer = NavigationService.Current.ShowMessageBox(string.Format(UIResources.Documents_SaveChangesQuestion, GetFileName(document)), ApplicationInfo.Instance.Name,
				BradazaMessageBoxButton.YesNoCancel, BradazaMessageBoxImage.Question, BradazaMessageBoxResult.Yes);
			switch (answer)
			{
				case BradazaMessageBoxResult.Yes:
					return Save(document);
				case BradazaMessageBoxResult.No:
					return true;
				default:
					return false;
			}
		}

		void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				foreach (var document in Model)
				{
					OnDocumentAdded(document);
				}
			}
			if (e.OldItems != null)
			{
				foreach (IDocument document in e.OldItems)
				{
					OnDocumentRemoved(document);
				}
			}
			if (e.NewItems != null)
			{
				foreach (IDocument document in e.NewItems)
				{
					OnDocumentAdded(document);
				}
			}
			Commands.RaiseCanExecuteChanged();
		}

		void OnDocumentsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Documents.Current))
			{
				ObserveDocument(Model.Current);
				OnCurrentDocumentChanged(Model.Current);
				UpdateWindowTitle();
				Commands.RaiseCanExecuteChanged();
			}
		}

		void ObserveDocument(IDocument document)
		{
			if (_observedDocument != null)
			{
				_observedDocument.PropertyChanged -= OnCurrentDocumentPropertyChanged;
			}
			_observedDocument = document;
			if (_observedDocument != null)
			{
				_observedDocument.PropertyChanged += OnCurrentDocumentPropertyChanged;
			}
		}

		void OnCurrentDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IDocument.IsChanged) || e.PropertyName == nameof(IDocument.Name) || e.PropertyName == nameof(IDocument.Uri))
			{
				UpdateWindowTitle();
				Commands.RaiseCanExecuteChanged();
			}
		}

		void UpdateWindowTitle()
		{
			string title = ApplicationInfo.Instance.Name;
			var document = Model?.Current;
			if (document != null)
			{
				title += " - " + GetFileName(document) + (document.IsChanged ? "*" : string.Empty);
			}
			WindowTitle = title;
		}

		string CreateFilter(bool withImports, IDocumentFactory factory = null)
		{
			var types = new List<DocumentType>();
			foreach (var documentFactory in factory != null ? new[] { factory } : Model.Factories.ToArray())
			{
				types.Add(documentFactory.DocumentType);
				if (withImports)
				{
					types.AddRange(documentFactory.ImportTypes);
				}
			}
			return string.Join("|", types.Select(t => $"{t.Name} (*{t.Extension})|*{t.Extension}"));
		}

		static void ShowError(Exception exception)
		{
			ApplicationLog.Instance.AddException(exception);
			NavigationService.Current.ShowErrorMessageBox(exception.Message);
		}
		#endregion
	}
}
