/*
 * View model for a window that edits the model catalogue, a list of items that each point at a
 * model file in a local folder. The constructor starts an asynchronous load that also fetches
 * missing model files. Adding imports a model, asks for its details and writes it to a new local
 * file; removing drops the selected items; both record file names in pending add and remove lists.
 * Saving uploads the whole item list and then works through those lists, and IsLoading, raised
 * during loading and saving, disables the commands that check it. Closing with unsaved changes
 * asks whether to save first.
 */
namespace BuildingDesign.ModelImport;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Services;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Controls;

using IO = System.IO;

public class CatalogViewModel : WindowViewModelBase<NotifyChangeList<ModelCatalogItem>>, IViewModelWithWindowClosingCommand
{
    private bool _isLoading;
    private bool _hasChanges;

    private IModelCatalogDataSource _dataSource;
    private IModelImportService _modelImportService;
    /// <summary>
    /// The pending file lists are cleared only by a save in which every upload and removal
    /// succeeded.
    /// </summary>
    private List<string> _filesToRemove;
    private List<string> _filesToAdd;

    public CatalogViewModel(IModelCatalogDataSource dataSource, IModelImportService modelImportService)
    {
        ValidationHelper.ValidateNonNullArgument(dataSource, "dataSource");

        this.SelectedItems = new NotifyChangeList<ModelCatalogItem>(false);
        _filesToAdd = new List<string>();
        _filesToRemove = new List<string>();

        _dataSource = dataSource;
        _modelImportService = modelImportService;

        this.WindowTitle = Properties.Resources.ModelCatalog;

        // Not awaited: Model stays unassigned until the load completes.
        ReloadItems();
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetValue("IsLoading", _isLoading != value, value, ref _isLoading, true);
    }

    public bool HasChanges
    {
        get => _hasChanges;
        private set => SetValue("HasChanges", _hasChanges != value, value, ref _hasChanges, true);
    }

    public NotifyChangeList<ModelCatalogItem> SelectedItems { get; }

    /// <summary>
    /// Looks up the command registered as "WindowClosing" in InitCommands; the as-cast gives null
    /// if that command is not a RelayCommand&lt;CancelEventArgs&gt;.
    /// </summary>
    public RelayCommand<CancelEventArgs> WindowClosingCommand => Commands.FirstOrDefault("WindowClosing") as RelayCommand<CancelEventArgs>;

    protected override void InitCommands()
    {
        this.Commands.AddAddCommand(OnAdd, OnCanAdd);
        this.Commands.AddRemoveCommand(OnRemove, OnCanRemove);
        this.Commands.AddCloseCommand(OnClose, OnCanClose);
        this.Commands.Add(OnSave, OnCanSave, "Save", Resources.UIDocuments_SaveCommand, null);
        this.Commands.Add<CancelEventArgs>(OnWindowClosing, OnCanWindowClosing, "WindowClosing", null, null);
    }

    private bool OnCanSave()
    {
        return !this.IsLoading;
    }

    private async Task OnSave()
    {
        // An emptied catalogue is saved too, so that its removals are sent.
        if (Model is not null)
        {
            IsLoading = true;
            bool saved = await _dataSource.UploadItems(base.Model.ToArray());

            foreach (String file in _filesToAdd)
            {
                // The &= operator on bool does not short-circuit, so every upload and removal is
                // attempted even after a failure, and saved ends true only if all of them succeed.
                saved &= await _dataSource.UploadModel(file);
            }

            foreach (String file in _filesToRemove)
            {
                saved &= await _dataSource.RemoveModel(file);
            }

            // A failure keeps the files pending and HasChanges set, so the save can be repeated
            // (uploads overwrite, and removing a missing file succeeds).
            if (saved)
            {
                _filesToAdd.Clear();
                _filesToRemove.Clear();

                HasChanges = false;
            }
            IsLoading = false;
        }
    }

    private bool OnCanRemove()
    {
        return !this.IsLoading && this.SelectedItems.Count > 0;
    }

    private void OnRemove()
    {
        // A file still waiting to be uploaded is dropped from the add list and scheduled for
        // removal instead; items without a file name just leave the list.
        for (int i = this.SelectedItems.Count - 1; i >= 0; i--)
        {
            ModelCatalogItem item = this.SelectedItems[i];

            if (!String.IsNullOrEmpty(item.FileName))
            {
                _filesToAdd.Remove(item.FileName);
                _filesToRemove.Add(item.FileName);
            }

            Model.Remove(item);
        }

        // The selection is cleared because all of its items have left the model.
        this.SelectedItems.Clear();

        this.HasChanges = true;
    }

    private bool OnCanAdd()
    {
        return !this.IsLoading;
    }

    /// <summary>
    /// Imports the chosen model file (the import reports a failure), and lists it under the name
    /// the user gives it, saved in the local models folder until the catalogue is saved.
    /// </summary>
    private void OnAdd()
    {
        string[] paths = NavigationService.Current.ShowOpenDialog(new OpenDialogData(ApplicationInfo.Instance.Name, Properties.Resources.ModelFiles, false));
        if (paths == null || paths.Length == 0 || String.IsNullOrEmpty(paths[0]))
            return;

        // Every chosen path is passed to the import, but only the first one names the item.
        ISceneNode<Vector3> node = _modelImportService.ImportModel(paths);
        if (node == null)
            return;

        // A new GUID file name keeps the local file from colliding with existing catalogue files;
        // the proposed name is the first file's name, e.g. "chair" for "chair.obj".
        ModelCatalogItem item = new ModelCatalogItem(new MultiCulture<string>(IO.Path.GetFileNameWithoutExtension(paths[0])), IO.Path.Combine(_dataSource.LocalModelsFolder, Guid.NewGuid() + ".xml"), null);
        // The result is nullable; anything but true abandons the add without writing a file or
        // changing any state.
        if (NavigationService.Current.NavigateTo(new ModelCatalogItemViewModel { Model = item }) != true)
            return;

        // The file is written before it is tracked, so a later save has something to upload.
        SaveNodeToFile(item.FileName, node);
        _filesToAdd.Add(item.FileName);
        Model.Add(item);
        this.HasChanges = true;
    }

    private bool OnCanClose()
    {
        return true;
    }

    private void OnClose()
    {
        this.NavigateBack(false);
    }

    private bool OnCanWindowClosing(CancelEventArgs e)
    {
        return !this.IsLoading;
    }

    private async Task OnWindowClosing(CancelEventArgs args)
    {
        if (this.HasChanges)
        {
            BradazaMessageBoxResult r = NavigationService.Current.ShowMessageBox(
                new MessageBoxData(Properties.Resources.SaveDatabaseChangesQuestion, ApplicationInfo.Instance.Name, BradazaMessageBoxButton.YesNoCancel, BradazaMessageBoxImage.Question, BradazaMessageBoxResult.Cancel));

            if (r == BradazaMessageBoxResult.Cancel)
            {
                args.Cancel = true;
                return;
            }
            else if (r == BradazaMessageBoxResult.Yes)
            {
                // The window is closed only after saving ends, via the IsLoading change; this
                // close is cancelled before the first await, while the window still reads it, so
                // it does not happen while the save runs.
                args.Cancel = true;
                PropertyChanged += CloseOnSavingDone;
                await OnSave();
                return;
            }
        }

        // Reached when there are no changes or the user answered No.
        this.NavigateBack(false);
    }

    private async void ReloadItems()
    {
        IsLoading = true;
        ModelCatalogItem[] items = await _dataSource.LoadItems();
        if (items != null)
        {
            WebClient client = DeploymentManager.Instance.CreateWebClient();
            using (client)
            {
                foreach (ModelCatalogItem d in items)
                {
                    // Missing model files are downloaded one at a time before the list is shown.
                    if (!IO.File.Exists(d.FileName))
                    {
                        await _dataSource.DownloadModel(d.FileName);
                    }
                }
            }

            this.Model = new NotifyChangeList<ModelCatalogItem>(items, false);
        }
        else
        {
            // A failed load still leaves an empty list, so Model is set and a save can proceed.
            this.Model = new NotifyChangeList<ModelCatalogItem>(false);
        }
        IsLoading = false;
    }

    private void SaveNodeToFile(string fileName, ISceneNode<Vector3> sceneNode)
    {
        string folderName = IO.Path.GetDirectoryName(fileName);
        if(!IO.Directory.Exists(folderName))
        {
            IO.Directory.CreateDirectory(folderName);
        }

        // The serializers are registered on the writer before Store, so it can write the scene's
        // types.
        using (CompressedXmlDataSource store = new CompressedXmlDataSource(CompressedXmlDataSource.WriteFormat.AstraProj, fileName))
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(store.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(store.Writer);
            LorsaRa.Math.Helper.AddXMLSerializators(store.Writer);
            LorsaRa.Modelling.Helper.AddXMLSerializators(store.Writer);
            store.Store(sceneNode);
        }
    }

    private void CloseOnSavingDone(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsLoading")
        {
            if (!IsLoading)
            {
                // Unsubscribing first makes the handler run once; it fires when the save ends,
                // whether or not it succeeded.
                this.PropertyChanged -= CloseOnSavingDone;
                ExecuteCommand("Close", null);
            }
        }
    }
}
