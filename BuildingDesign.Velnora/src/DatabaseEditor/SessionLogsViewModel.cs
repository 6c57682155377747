/*
 * Window model that lists session logs and shows the actions recorded in the log the user selects,
 * read from the data source given to the constructor. A change of SelectedLog is routed through
 * DoOnPropertyChanged to OnSelectedLogChanged, which loads that log's actions asynchronously by
 * its Id. Clear removes the selection and then releases the data source.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.MVVM;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class SessionLogsViewModel : WindowViewModelBase<SessionLog[]>
{
    /// <summary>
    /// Selected session log actions.
    /// </summary>
    private IAction[]? _selectedLogActions;
    private SessionLog? _selectedLog;
    private ILuminaireDataSource _dataSource;

    /// <summary>
    /// Selected session log.
    /// </summary>
    public SessionLog? SelectedLog
    {
        get => _selectedLog;
        set => SetValue(propertyName: nameof(SelectedLog), newValue: value, oldValue: ref _selectedLog);
    }

    /// <summary>
    /// Actions of selected log.
    /// </summary>
    public IAction[]? SelectedLogActions
    {
        get => _selectedLogActions;
        set => SetValue(propertyName: nameof(SelectedLogActions), newValue: value, oldValue: ref _selectedLogActions);
    }

    /// <summary>
    /// Creates the view model for the given data source.
    /// </summary>
    public SessionLogsViewModel(ILuminaireDataSource dataSource)
    {
        ValidationHelper.ValidateNonNullArgument(dataSource, nameof(dataSource));
        _dataSource = dataSource;

        WindowTitle = Properties.Resources.ShowHistory;
        WindowIcon = "ShowHistory";
    }

    public override void Clear()
    {
        base.Clear();

        SelectedLog = null;
        // Runs after SelectedLog is set to null, whose change handler takes the null branch and
        // needs no data source.
        _dataSource = null!;
    }

    protected override void InitCommands()
    {
        LorsaRa.Common.MVVM.Helper.AddCloseCommand(Commands, Close);
    }

    protected override void DoOnPropertyChanged(string propertyName, object? newValue, object? oldValue)
    {
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);

        switch (propertyName)
        {
            case nameof(SelectedLog):
                OnSelectedLogChanged();
                break;
        }
    }

    private void Close()
    {
        NavigateBack();
    }

    private async void OnSelectedLogChanged()
    {
        if (SelectedLog is not null)
        {
            // The actions are assigned only when the read completes, and because the method is
            // async void, the caller that changed the selection does not wait for it.
            SelectedLogActions = await _dataSource.ReadSessionActions(SelectedLog.Id);
        }
        else
        {
            SelectedLogActions = null;
        }
    }
}
