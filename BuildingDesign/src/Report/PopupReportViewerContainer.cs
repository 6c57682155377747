/*
 * Hosts a popup report and refreshes it shortly after its inputs stop changing. A one-shot 1500 ms
 * timer is restarted on load and by weak PropertyChanged events from the current item's model and
 * the report settings, so a burst of changes yields one refresh. When the timer fires, the work
 * moves to the dispatcher and is deferred again while the report is busy. Then RefreshTemplate
 * updates the item's configuration for the page size and runs the view model's Refresh command.
 * Unloading disposes the timer and releases all three bound objects.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign.Report;

public class PopupReportViewerContainer : Control, IWeakEventListener
{
    static PopupReportViewerContainer()
    {
        ReportViewViewModelProperty = DependencyProperty.Register("ReportViewViewModel", typeof(LorsaRa.UI.WPF.Reports.ReportViewViewModel), typeof(PopupReportViewerContainer), new PropertyMetadata(null));
        // Only ItemViewModel has a change callback, and that callback moves the weak listener
        // between models.
        ItemViewModelProperty = DependencyProperty.Register("ItemViewModel", typeof(ItemViewModel), typeof(PopupReportViewerContainer), new PropertyMetadata(null, OnItemViewModelChanged));
        ReportProperty = DependencyProperty.Register("Report", typeof(LorsaRa.UI.WPF.Reports.Report), typeof(PopupReportViewerContainer), new PropertyMetadata(null));

        DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupReportViewerContainer), new FrameworkPropertyMetadata(typeof(PopupReportViewerContainer)));
    }

    public PopupReportViewerContainer()
    {
        // Because AutoReset is false, each Start raises Elapsed once, and calling Stop and then
        // Start pushes the deadline out again.
        _timer = new System.Timers.Timer
        {
            AutoReset = false,
        };
        _timer.Elapsed += OnTimerElapsed;
        _timer.Interval = 1500;

        this.Unloaded += OnUnloaded;
        this.Loaded += OnLoaded;
    }



    public static readonly DependencyProperty ReportViewViewModelProperty;
    public static readonly DependencyProperty ItemViewModelProperty;
    public static readonly DependencyProperty ReportProperty;
    private System.Timers.Timer _timer;


    public ItemViewModel ItemViewModel
    {
        get => (ItemViewModel)GetValue(ItemViewModelProperty);
        set => SetValue(ItemViewModelProperty, value);
    }
    

    public LorsaRa.UI.WPF.Reports.ReportViewViewModel ReportViewViewModel
    {
        get => (LorsaRa.UI.WPF.Reports.ReportViewViewModel)GetValue(ReportViewViewModelProperty);
        set => SetValue(ReportViewViewModelProperty, value);
    }

    public LorsaRa.UI.WPF.Reports.Report Report
    {
        get => (LorsaRa.UI.WPF.Reports.Report)GetValue(ReportProperty);
        set => SetValue(ReportProperty, value);
    }

    /// <summary>
    /// From the item's model, changes to AvailableProperties or the viewer height do not restart
    /// the timer, while any other change does.
    /// </summary>
    public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
    {
        // Only the current item's model and the report settings restart the timer; events from
        // other senders are acknowledged and ignored.
        if (sender == this.ItemViewModel?.Model)
        {
            var propertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);
            if (propertyName == nameof(this.ItemViewModel.Model.AvailableProperties) || propertyName == Helper.ViewerHeightProperty.Name) return true;
            _timer.Stop();
            _timer.Start();
        }
        else if (sender == this.Report?.ReportSettings && _timer != null)
        {
            _timer.Stop();
            _timer.Start();
        }
        return true;
    }

    private void RefreshTemplate()
    {
        // A null timer means the control has been unloaded, so nothing is refreshed.
        if (_timer == null) return;
        if (this.Report?.ReportSettings is ReportSettings reportSettings)
        {
            var pageSize = reportSettings.ActualPageWithoutMarginAndBorderSize;
            // When report settings exist but there is no item model, the method returns before
            // Refresh runs. The timer has already stopped itself because it does not auto-reset.
            if (this.ItemViewModel is not { Model: { } dynamicProperties }) return;
            Helper.UpdateConfiguration(dynamicProperties, pageSize);
        }

        _timer.Stop();
        if (this.ReportViewViewModel != null && this.ReportViewViewModel.CanExecuteCommand("Refresh"))
        {
            this.ReportViewViewModel.ExecuteCommand("Refresh");
        }
    }

    private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so the work is queued to the
        // UI dispatcher. The null checks are repeated there because Unloaded may run before the
        // queued callback.
        Dispatcher.BeginInvoke(() =>
        {
            var report = this.Report;
            if (report == null || _timer == null) return;
            // While the report is busy, the refresh is postponed by another full interval rather
            // than dropped.
            if (report.IsBusy())
            {
                _timer.Stop();
                _timer.Start();
                return;
            }
            var reportSettings = report.ReportSettings;
            // The settings listener is removed around RefreshTemplate so that changes raised
            // during the refresh do not re-arm the timer. This is also the only place the settings
            // listener is added, so settings changes are heard only after the first refresh.
            if (reportSettings != null)
                PropertyChangedEventManager.RemoveListener(reportSettings, this, string.Empty);
            RefreshTemplate();
            if (reportSettings != null)
                PropertyChangedEventManager.AddListener(reportSettings, this, string.Empty);
        });
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Guards against a Loaded event that arrives after OnUnloaded has disposed the timer.
        if (_timer == null) return;
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Unloading tears the control down for good: the timer is disposed and a later Loaded leaves
    /// the control idle.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.Unloaded -= OnUnloaded;
        _timer.Stop();
        _timer.Elapsed -= OnTimerElapsed;
        _timer.Dispose();
        _timer = null;
        // Clearing ItemViewModel runs OnItemViewModelChanged, which detaches the weak listener
        // from the old model.
        this.ItemViewModel = null;
        this.ReportViewViewModel = null;
        this.Report = null;
    }

    private static void OnItemViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var pdrControl = d as PopupReportViewerContainer;
        if (e.OldValue is ItemViewModel oldProjectItemViewModel)
        {
            // The listener moves from the old item's model to the new one, so events from a
            // replaced model no longer restart the timer.
            PropertyChangedEventManager.RemoveListener(oldProjectItemViewModel.Model, pdrControl, string.Empty);
        }
        if (e.NewValue is ItemViewModel newProjectItemViewModel)
        {
            PropertyChangedEventManager.AddListener(newProjectItemViewModel.Model, pdrControl, string.Empty);
        }
    }
}
