using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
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

            await _soundsDownloadService.DownloadSounds(Model.Id, Model.GetAllCommentary(neutralCulture), neutralCulture);
            
            // If the download throws, this line is skipped and Play stays disabled.
            IsLoading = false;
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
            NavigationService.Current.NavigateTo(vm);
        }

        private bool OnCanStart()
        {
            return Model != null && IsLoading == false;
        }
    }
}
