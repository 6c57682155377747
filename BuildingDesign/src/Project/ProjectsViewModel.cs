/*
 * Extends the shared projects view model with timed backups of changed documents and with close
 * checks that refuse while a backup or a computation runs. It also applies keyboard shortcuts and
 * the backup timer from application settings, and points the global undo stack at the current
 * project. The constructor builds the timer and subscribes to settings changes, and Clear undoes
 * both. Each timer tick stops the timer, awaits BackupChangedDocuments and restarts it.
 * _backupInProgress is set for the whole backup and is read by every close check.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using LorsaRa.Data.Project;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BuildingDesign.Project;

public class ProjectsViewModel : LorsaRa.Data.Project.ProjectsViewModel
{
    #region Constructors

    /// <summary>
    /// The handler is attached to the static settings singleton, so it stays attached, and keeps
    /// this instance reachable, until Clear removes it.
    /// </summary>
    public ProjectsViewModel(IProjectBackupService projectBackupService)
    {
        _projectBackupService = projectBackupService;
        SetupBackupTimer();
        ApplicationSettings.Instance.PropertyChanged += OnApplicationSettingsPropertyChanged;
    }

    #endregion

    #region Properties

    public static int DefaultBackupDelay = 600;

    /// <summary>
    /// Gives TimeSpan.MaxValue when backups are disabled and no timer exists; for example, a delay
    /// setting of 600 gives an interval of 10 minutes.
    /// </summary>
    public TimeSpan BackupTimeSpan
    {
        get
        {
            if (_projectBackupTimer == null)
            {
                return TimeSpan.MaxValue;
            }

            return _projectBackupTimer.Interval;
        }
    }

    #endregion

    #region Methods

    public bool IsComputationRunningOnAnyProject()
    {
        // A document counts as computing when its ProjectViewModel has a non-null
        // ComputationViewModel.
        return Model.Any(d => IsComputationInProgress(d));
    }

    /// <summary>
    /// The timer and the settings handler are detached before the base clear, so no later tick or
    /// settings change reaches a cleared instance.
    /// </summary>
    public override void Clear()
    {
        if (_projectBackupTimer != null)
        {
            _projectBackupTimer.Stop();
            _projectBackupTimer.Tick -= OnBackupTimerTick;
            _projectBackupTimer = null;
        }

        ApplicationSettings.Instance.PropertyChanged -= OnApplicationSettingsPropertyChanged;
        base.Clear();
    }

    public override void OnMainWindowClosing(object sender, CancelEventArgs e)
    {
        // Closing the window is cancelled outright during a backup or computation, and the base
        // closing logic is then skipped.
        if (_backupInProgress || Model.Any(d => IsComputationInProgress(d)))
        {
            e.Cancel = true;
            return;
        }

        base.OnMainWindowClosing(sender, e);
    }

    public async Task BackupChangedDocuments()
    {
        // The flag stays set across the early return and any exception, because the finally block
        // resets it.
        _backupInProgress = true;
        try
        {
            IDocument[] docs = GetDocumentsToBackup();
            if (docs.IsNullOrEmpty())
            {
                return;
            }

            // The task is built here but not started; it is passed by ref to the background task
            // helper, which may reassign the variable before it is awaited.
            Task backupDocumentTask = new(delegate (object o)
            {
                _projectBackupService.BackupDocuments(o as IDocument[]);
            }, docs);

            NavigationService.Current.NavigateTo(BuildingDesign.Helper.CreateBackgroundTaskViewModel(ref backupDocumentTask, BuildingDesign.Properties.Resources.SavingBackups, null), false);
            await backupDocumentTask;
        }
        finally
        {
            _backupInProgress = false;
        }
    }

    public override IViewModel CreateProjectViewModel(IDocument document)
    {
        ProjectViewModel vm = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<ProjectViewModel>();
        // The Model is null if the document's Data is not a Project.
        vm.Model = document.Data as Project;
        return vm;
    }

    public static void ShowSettingsViewModel(string initialGroup)
    {
        ApplicationSettingsViewModel vm = new();

        //fill in the default values for the shortcuts, in case these were not initialized yet
        List<KeyboardShortCutItem> shortcuts = ApplicationSettings.Instance.GetValue(BuildingDesign.Helper.KeyboardShortCutsProperty) as List<KeyboardShortCutItem>;
        List<KeyboardShortCutItem> defaultShortcuts = BuildingDesign.Helper.CreateDefaultKeyboardShortCuts();
        if (shortcuts == null)
        {
            shortcuts = defaultShortcuts;
            ApplicationSettings.Instance.SetValue(BuildingDesign.Helper.KeyboardShortCutsProperty, shortcuts);
        }
        else
        {
            KeyboardShortcutsViewModel.FillShorcutData(shortcuts, defaultShortcuts);
        }

        vm.Model = ApplicationSettings.Instance.GetDataForEditor();
        vm.InitialGroup = initialGroup;
        NavigationService.Current.NavigateTo(vm, true);
    }

    protected override bool OnCanCloseAllButCurrent()
    {
        if (_backupInProgress)
        {
            return false;
        }

        // The current document is skipped because it stays open; only the others must be free of
        // computations.
        for (int i = 0; i < Model.Count; i++)
        {
            if (i == Model.CurrentIndex)
            {
                continue;
            }

            if (IsComputationInProgress(Model[i]))
            {
                return false;
            }
        }

        return base.OnCanCloseAllButCurrent();
    }

    protected override bool OnCanCloseAll()
    {
        if (_backupInProgress)
        {
            return false;
        }

        if (Model.Any(d => IsComputationInProgress(d)))
        {
            return false;
        }

        return base.OnCanCloseAll();
    }

    protected override bool OnCanClose(IDocument document)
    {
        if (_backupInProgress)
        {
            return false;
        }

        if (IsComputationInProgress(document))
        {
            return false;
        }

        return base.OnCanClose(document);
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);
        if (propertyName == nameof(CurrentProjectViewModel))
        {
            // Keeps undo and redo aimed at the active project; it becomes null when there is no
            // current project or its model is not a Project.
            ActionStack.Current = (CurrentProjectViewModel?.Model as Project)?.ActionStack;
        }
    }

    /// <summary>
    /// Stopping first keeps ticks from overlapping a slow backup. The catch is needed because an
    /// exception escaping an async void handler would reach the dispatcher unhandled.
    /// </summary>
    private async void OnBackupTimerTick(object sender, EventArgs e)
    {
        _projectBackupTimer.Stop();
        try
        {
            await BackupChangedDocuments();
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
        }
        finally
        {
            // The null check matters because Clear or a settings change can remove the timer while
            // the backup is awaited; restarting here times the next backup from the end of this
            // one.
            _projectBackupTimer?.Start();
        }
    }

    /// <summary>
    /// Only changed documents are picked, and only those whose view model exists, has no
    /// computation and is not manipulating; documents without a view model are skipped.
    /// </summary>
    private IDocument[] GetDocumentsToBackup()
    {
        List<IDocument> documents = new();
        if (Model != null)
        {
            foreach (IDocument doc in Model)
            {
                if (doc.IsChanged)
                {
                    LorsaRa.Data.Project.Project project = doc.Data as LorsaRa.Data.Project.Project;
                    ProjectViewModel vm = GetProjectViewModel(project) as ProjectViewModel;
                    if (vm != null)
                    {
                        if ((vm.ComputationViewModel == null) && (vm.IsManipulatingOn == false))
                        {
                            documents.Add(doc);
                        }
                    }
                }
            }
        }

        return documents.ToArray();
    }

    private bool IsComputationInProgress(IDocument document)
    {
        // Null model, null document, non-Project data and a missing view model all count as not
        // computing.
        if (Model == null || document == null)
        {
            return false;
        }

        LorsaRa.Data.Project.Project project = document.Data as LorsaRa.Data.Project.Project;
        if (project == null)
        {
            return false;
        }

        if (GetProjectViewModel(project) is ProjectViewModel vm && vm.ComputationViewModel != null)
        {
            return true;
        }

        return false;
    }

    private void OnApplicationSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any settings change rebuilds both the shortcuts and the timer, whatever property
        // changed, so the backup countdown restarts as well.
        SetupShortcuts();
        SetupBackupTimer();
    }

    private void SetupShortcuts()
    {
        IEnumerable<KeyboardShortCutItem> shortcuts = ApplicationSettings.Instance.GetValue(BuildingDesign.Helper.KeyboardShortCutsProperty) as IEnumerable<KeyboardShortCutItem>;
        if (shortcuts == null)
        {
            shortcuts = BuildingDesign.Helper.KeyboardShortCutsProperty.DefaultValue as IEnumerable<KeyboardShortCutItem>;
        }

        // With no stored or default list this returns before clearing, so the existing gestures
        // stay in place.
        if (shortcuts == null)
        {
            return;
        }

        List<KeyboardShortCutItem> items = shortcuts.ToList();

        //we cannot let edit this via the UI
        items.Add(new KeyboardShortCutItem("GoBackOrCancel", LorsaRa.Common.Properties.Resources.Cancel, null, "Esc"));
        // Both commands are bound to Esc and are added after the user's list, so settings cannot
        // remove them.
        items.Add(new KeyboardShortCutItem("Cancel", LorsaRa.Common.Properties.Resources.Cancel, null, "Esc"));
        // All gestures are cleared and the built-in command shortcuts are registered again before
        // the items are applied.
        CommandInputBindings.Instance.ClearAllGestures();
        InitCommandShortcuts();
        KeyGestureConverter converter = new();
        foreach (KeyboardShortCutItem item in items)
        {
            // A shortcut string that fails to convert is logged and skipped without stopping the
            // remaining items.
            try
            {
                if (string.IsNullOrEmpty(item.ShortCut))
                {
                    continue;
                }

                InputGesture gesture = converter.ConvertFromString(item.ShortCut) as InputGesture;
                CommandInputBindings.Instance.AddInputGesture(item.CommandName, gesture);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
        }

        //just clear the ones in the mainwindow, should be enough to update the status
        if (Application.Current?.MainWindow is Window w)
        {
            foreach (ViewHost host in w.AllChildren().OfType<ViewHost>())
            {
                host.ResetInputBindings();
            }
        }
    }

    private void SetupBackupTimer()
    {
        // The delay is in seconds; zero or a negative value disables backups and discards the
        // timer.
        int delay = ApplicationSettings.Instance.GetValue<int>(BuildingDesign.Helper.BackupDelayProperty);
        if (delay > 0)
        {
            if (_projectBackupTimer == null)
            {
                _projectBackupTimer = new DispatcherTimer();
                _projectBackupTimer.Tick += OnBackupTimerTick;
            }

            _projectBackupTimer.Interval = TimeSpan.FromSeconds(delay);
            // Stopping before starting resets the countdown, so each call postpones the next
            // backup by a full interval.
            _projectBackupTimer.Stop();
            _projectBackupTimer.Start();
        }
        else if (_projectBackupTimer != null)
        {
            _projectBackupTimer.Stop();
            _projectBackupTimer.Tick -= OnBackupTimerTick;
            _projectBackupTimer = null;
        }
    }

    #endregion

    #region Data

    private IProjectBackupService _projectBackupService;
    private DispatcherTimer _projectBackupTimer;
    /// <summary>
    /// Set only while BackupChangedDocuments runs; while it is true, closing one, all or
    /// all-but-current documents and closing the main window are all refused.
    /// </summary>
    private bool _backupInProgress = false;

    #endregion
}
