using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Tutorials
{
    public class LoadingViewModel : WindowViewModelBase<Tutorial>
    {
        private bool _isLoading;
        private ISoundsDownloadService _soundsDownloadService;
        public LoadingViewModel(ISoundsDownloadService soundsDownloadService)
        {
            _soundsDownloadService = soundsDownloadService;
            RefreshCommandsOnPropertyChange(nameof(IsLoading));
        }
        
        public bool IsLoading { get => _isLoading; set => SetValue(nameof(IsLoading), _isLoading != value, value, ref _isLoading, true); }

        public override void Clear()
        {
            base.Clear();
        }

        protected override void InitCommands()
        {
            Commands.Add(OnStart, OnCanStart, nameof(Properties.Resources.Play), Properties.Resources.Play);
        }

        /// <summary>
        /// Every assignment of Model starts a fresh sound download; async void means a failed
        /// download is not reported back to the caller.
        /// </summary>
        protected override async void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(Model))
            {
                // A null Model clears the title, and DownloadSounds then returns at once.
                WindowTitle = Model?.Name;
                await DownloadSounds();
            }
        }

        private async Task DownloadSounds()
        {
            if (Model == null)
            {
                return;
            }
            // Audio is fetched for the neutral culture, so regional variants share one set of
            // narration.
            CultureInfo neutralCulture = Helper.GetNeutralCulture(CultureInfo.CurrentCulture);
            // IsLoading is tied to command refresh in the constructor, so Play stays disabled
            // while this flag is set.
            IsLoading = true;

            try
            {
                await _soundsDownloadService.DownloadSounds(Model.Id, Model.GetAllCommentary(neutralCulture), neutralCulture);
            }
            catch (Exception)
            {
                // A failed download leaves the tutorial playable without narration.
            }
            finally
            {
                // The flag is cleared whether or not the download succeeds, so Play is re-enabled.
                IsLoading = false;
            }
        }
        
        private void OnStart()
        {
            // Model is captured first because NavigateBack and Clear run before the tutorial view
            // model is built.
            Tutorial t = Model;
            NavigateBack();
            Clear();
            var vm = new ViewModel(AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IHashService>());
            vm.Model = t;
            // The tour plays on the main window, which makes room for the tutorial's own window
            // beside it (the animation ends without holding its values, so they are set too); the
            // tag keeps that window out of the input blocking and the step searches.
            Window mainWindow = System.Windows.Application.Current.MainWindow;
            Rect bounds = vm.SetMainWindowSize(mainWindow, out Storyboard storyboard);
            mainWindow.Left = bounds.Left;
            mainWindow.Top = bounds.Top;
            mainWindow.Width = bounds.Width;
            mainWindow.Height = bounds.Height + 3;
            storyboard.Begin(mainWindow);
            Window window = LorsaRa.UI.WPF.Helper.CreateWindow<Window>(new LorsaRa.UI.WPF.MVVM.ViewHost(vm), mainWindow, false, ViewModel.TutorialWindowWidth, bounds.Height,
                                                                       ResizeMode.NoResize, WindowStyle.ToolWindow, SizeToContent.Manual, WindowStartupLocation.Manual);
            window.Tag = "TutorialWindow";
            window.Title = t.Name;
            window.Left = bounds.Right;
            window.Top = bounds.Top;
            // Closing the window stops the tour, as its Stop button does.
            window.Closed += (s, e) => vm.ExecuteCommand("Stop", null);
            window.Show();
            vm.Start();
        }

        private bool OnCanStart()
        {
            return Model != null && IsLoading == false;
        }
    }
}
