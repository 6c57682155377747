/*
 * Provides the start page's view model: the login/logout button, the messages button and popup,
 * tutorials, help links, the application update dialog, plugin purchase and forwarding of
 * New/Open/Drop to the projects model. InitCommands registers every action under a string name;
 * views and the class itself (ExecuteCommand("Login"), ExecuteCommand("Help")) invoke them by that
 * name. Login results flow from the login view model's event into ApplicationSettings, the user
 * service and the plugin host. Property changes come back through DoOnPropertyChanged, which keeps
 * the button text, the messages highlight and the tutorials' recent flags in step. Clear must be
 * called to detach from the ApplicationSettings singleton and save the user settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;
using LorsaRa.Common.ServerTools;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.WelcomePage;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using LorsaRa.Modelling.WPF;
using LorsaRa.UI.WPF;
using BuildingDesign.Plugin;
using BuildingDesign.Plugin.PurchaseWizard;
using BuildingDesign.Project;
using BuildingDesign.Services;
using BuildingDesign.Tutorials;
using Microsoft.Extensions.DependencyInjection;
using Path = System.IO.Path;

namespace BuildingDesign;

public class WelcomePage : LorsaRa.Common.WelcomePage.WelcomePage, IHaveUserSettings
{
    private IUserService _userService;
    private PluginHost _pluginHost;
    private NotifyChangeList<Tutorial> _tutorials;
    /// <summary>
    /// Cutoff against which tutorials are flagged as recent; starts a month before the current day
    /// and is replaced by the stored value in ProcessUserSettings.
    /// </summary>
    private DateTime            _tutorialsDateTime;

    private IColor       _messagesButtonBackground;
    /// <summary>
    /// Hover state of the login button; when the user is logged in, it switches the button text
    /// between the user name and the logout label.
    /// </summary>
    private bool         _isMouseOverButton   = false;
    private string       _loginButtonText;
    /// <summary>
    /// Null means no update is offered, which keeps the Update command disabled.
    /// </summary>
    private UpdateData   _applicationUpdate   = null;

    /// <summary>
    /// Инициализация класса
    /// </summary>
    /// <param name="documents">Клавная модель проектов</param>
    public WelcomePage(DocumentsViewModel documents,
                       PluginHost pluginHost,
                       IUserService userService)
                      : base(documents, null)
    {
        ValidationHelper.ValidateNonNullArgument(pluginHost, nameof(pluginHost));

        // The handler is removed again in Clear; until then the singleton holds a reference to
        // this page.
        ApplicationSettings.Instance.PropertyChanged += OnApplicationSettingsPropertyChanged;
        Tutorials = new(false);
        IsEnabled = true;
        _loginButtonText = Resources.Login;
        _messagesButtonBackground = null;
        // The private fields are set directly, so no change notification is raised during
        // construction.
        _tutorialsDateTime        = DateTime.Today.AddMonths(-1);
        WelcomePageHyperlinks     = CreateHyperlinks();
        _pluginHost               = pluginHost;
        _userService              = userService;
        NavigationConfiguration.NavigationType = NavigationType.Circular;
    }

    #region Properties

    /// <summary>
    /// The plugins, which the page offers to purchase.
    /// </summary>
    public PluginHost PluginHost => _pluginHost;

    public string LoginButtonText
    {
        get { return _loginButtonText; }
        // The second argument is the change test, so assigning an equal value is passed to
        // SetValue as unchanged.
        set { SetValue(nameof(LoginButtonText), _loginButtonText != value, value, ref _loginButtonText); }
    }

    public bool IsMouseOverButton
    {
        get { return _isMouseOverButton; }
        set { SetValue(nameof(IsMouseOverButton), _isMouseOverButton != value, value, ref _isMouseOverButton); }
    }

    public IColor MessagesButtonBackground
    {
        get { return _messagesButtonBackground; }
        set { SetValue(nameof(MessagesButtonBackground), _messagesButtonBackground != value, value, ref _messagesButtonBackground); }
    }

    public DateTime TutorialsDateTime
    {
        get { return _tutorialsDateTime; }
        set { SetValue(nameof(TutorialsDateTime), _tutorialsDateTime != value, value, ref _tutorialsDateTime); }
    }

    public NotifyChangeList<Tutorial> Tutorials
    {
        get { return _tutorials; }
        set { SetValue(nameof(Tutorials), _tutorials != value, value, ref _tutorials); }
    }

    
    public UpdateData ApplicationUpdate
    {
        get { return _applicationUpdate; }
        set { SetValue(nameof(ApplicationUpdate), _applicationUpdate != value, value, ref _applicationUpdate); }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds remoteFolderPath/&lt;two-letter language&gt;/Messages.db; for example folder "msgs"
    /// with an English culture gives "msgs\en\Messages.db" on Windows. A null folder makes
    /// Path.Combine throw ArgumentNullException.
    /// </summary>
    public static string GetMessagesRemoteFilePath(string remoteFolderPath, CultureInfo culture)
    {
        ValidationHelper.ValidateNonNullArgument(culture, nameof(culture));
        return Path.Combine(remoteFolderPath, culture.TwoLetterISOLanguageName, "Messages.db");
    }

    /// <summary>
    /// Produces the same path layout as GetMessagesRemoteFilePath from a folder name and culture.
    /// </summary>
    public static string GetUploadMessagesRemoteFilePath(string remoteFolderName, CultureInfo culture)
    {
        ValidationHelper.ValidateNonNullArgument(culture, nameof(culture));
        return Path.Combine(remoteFolderName, culture.TwoLetterISOLanguageName, "Messages.db");
    }

    /// <summary>
    /// Connects over FTP to the deployment manager's installations path through its configured
    /// proxy, and uses the application name for both of the MessagesSource's name arguments.
    /// </summary>
    public static IMessagesSource CreateMessagesSource()
    {
        var ftpSettings = new FTPSettings(DeploymentManager.InstallationsFtpPath,
                                          "installations@company.example",
                                          "<FTP_PASSWORD>",
                                          false,
                                          DeploymentManager.Instance.Proxy);
        string applicationName = DeploymentManager.Instance.ApplicationName;
        return new MessagesSource(applicationName, applicationName, ftpSettings);
    }

    public override void Clear()
    {
        // Runs the base cleanup first, then detaches from the settings singleton, then saves this
        // page's settings.
        base.Clear();
        ApplicationSettings.Instance.PropertyChanged -= OnApplicationSettingsPropertyChanged;
        LorsaRa.Common.UserSettings.Helper.StoreSettings(this);
    }

    public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
    {
        // The current value is passed as the default, so a missing entry leaves MessagesDateTime
        // as it was.
        MessagesDateTime   = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "MessagesDateTime", MessagesDateTime);

        DateTime currentTutorialsDateTime = TutorialsDateTime;
        TutorialsDateTime = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "TutorialsDateTime", TutorialsDateTime);
        // The loop runs only when the loaded cutoff equals the previous one; a different value
        // goes through the TutorialsDateTime setter, and DoOnPropertyChanged refreshes the items
        // when it gets that change.
        if ((currentTutorialsDateTime == TutorialsDateTime) && (Tutorials != null))
        {
            DateTime currentDateTime = TutorialsDateTime;
            foreach (var item in Tutorials)
                item.UpdateIsRecent(currentDateTime);
        }
        // Sorting happens on every call, whichever branch was taken, so the order reflects the
        // refreshed recent flags.
        Tutorials.Sort(Tutorial.Compare);
    }

    public string Id => nameof(WelcomePage);

    public void GetUserSettings(List<IUserSettings> userSettings)
    {
        // The user signed in is kept for the next run (read back by ReadUserLoginData).
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, nameof(IUserService.UserName), _userService.UserName);
        // These keys must match the strings read back in ProcessUserSettings, or stored values are
        // silently ignored on the next run.
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, "MessagesDateTime", MessagesDateTime);
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, "TutorialsDateTime", TutorialsDateTime);
    }

    /// <summary>
    /// Three outcomes: not logged in shows the Login label; logged in and hovered shows Logout;
    /// logged in and not hovered shows the user name.
    /// </summary>
    public void UpdateLoginButtonText()
    {
        if (_userService.UserDataValid)
        {
            if (IsMouseOverButton)
                LoginButtonText = Resources.Logout;
            else
                LoginButtonText = _userService.UserName;
        }
        else
        {
            LoginButtonText = Resources.Login;
        }
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
        // The base handling runs first; the branches below only react to three property names.
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);
        if (propertyName == "IsMouseOverButton")
            UpdateLoginButtonText();
        else if(propertyName == "NumberOfRecentMessages")
        {
            // Zero or a negative count clears the highlight (null); for example three recent
            // messages give the selection colour.
            MessagesButtonBackground = NumberOfRecentMessages <= 0 ? null : DefaultMaterials.SelectingColor;
        }
        else if(propertyName == nameof(TutorialsDateTime))
        {
            // Guards against notifications that arrive before the tutorials list exists.
            if (Tutorials == null)
                return;

            foreach (var item in Tutorials)
                item.UpdateIsRecent(TutorialsDateTime);
        }
    }

    /// <summary>
    /// Each command is registered under a string key; the key is what views and
    /// ExecuteCommand/CanExecuteCommand use, so renaming one breaks those callers. Commands given
    /// null instead of a can-execute method are registered without an availability check of their
    /// own.
    /// </summary>
    protected override void InitCommands()
    {
        base.InitCommands();
        Commands.Add(OnLogin,
                     OnCanLogin,
                     "Login",
                     Resources.Login);
        Commands.Add(OnUpdate,
                     OnCanUpdate,
                     "Update",
                     Properties.Resources.Update);
        Commands.Add<Tutorial>(OnPlayTutorial,
                               OnCanPlayTutorial,
                               "PlayTutorial",
                               Properties.Resources.Play);
        Commands.Add<IEnumerable<string>>(OnDrop,
                     OnCanDrop,
                     "Drop",
                     "Drop");
        Commands.Add<object>(OnNew,
                     OnCanNew,
                     "New",
                     Resources.UIDocuments_NewCommand);
        Commands.Add<object>(OnOpen,
                     OnCanOpen,
                     "Open",
                     Resources.UIDocuments_OpenCommand);
        Commands.Add<string>(OnSettings,
                     OnCanSettings,
                     "Settings",
                     Resources.Group_Settings);
        Commands.Add<object>(OnHelpItem,
                     null,
                     "HelpItem",
                     "HelpItem");
        Commands.Add<object>(OnHelp,
                     null,
                     "Help",
                     LorsaRa.UI.WPF.Properties.Resources.CommandHelper_HelpCommand);
        Commands.Add(OnLogout,
                     OnCanLogout,
                     "Logout",
                     Resources.Logout);
        Commands.Add(OnLoginLogout,
                     null,
                     "LoginLogout");
        Commands.Add(OnButtonMouseEnter,
                     null,
                     "OnButtonMouseEnter");
        Commands.Add(OnButtonMouseLeave,
                     null,
                     "OnButtonMouseLeave");
        Commands.Add<object>(OnShowMessages,
                     null,
                     "ShowMessages");
        Commands.Add<IPlugin>(OnPurchase,
                     null,
                     "Purchase",
                     Properties.Resources.Purchase);
        Commands.Add<string>(OnAddPlugin,
                     OnCanAddPlugin,
                     "AddPlugin",
                     Resources.Add);
        // Called after the commands are in place so the button text matches the user state when
        // the page starts.
        UpdateLoginButtonText();
    }
    #endregion

    #region Command methods

    private bool OnCanPlayTutorial(Tutorial tutorial)
    {
        return tutorial != null;
    }

    private void OnPlayTutorial(Tutorial tutorial)
    {
        if (tutorial == null)
            return;

        // Reset runs on every play, so a tutorial that was played before is reset before it is
        // handed to the loading view model.
        tutorial.Reset();
        var loadingViewModel = new LoadingViewModel(AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<ISoundsDownloadService>())
        {
            Model = tutorial
        };
        NavigationService.Current.NavigateTo(loadingViewModel);
    }

    private bool OnCanOpen(object parameter)
    {
        // New and Open require both an enabled page and at least one enabled plugin with methods
        // in the plugin host.
        return IsEnabled && _pluginHost.HasEnabledPluginsWithMethods;
    }

    private void OnOpen(object parameter)
    {
        // Forwards to the documents model's own "Open" command; if no such command is found,
        // nothing happens.
        IRelayCommand command = Documents.Commands.FirstOrDefault("Open");
        command?.Execute(parameter);
    }

    private bool OnCanNew(object parameter)
    {
        return IsEnabled && _pluginHost.HasEnabledPluginsWithMethods;
    }

    private void OnNew(object parameter)
    {
        IRelayCommand command = Documents.Commands.FirstOrDefault("New");
        command?.Execute(parameter);
    }

    private bool OnCanSettings(string parameter)
    {
        return IsEnabled;
    }

    private void OnSettings(string parameter)
    {
        ProjectsViewModel.ShowSettingsViewModel(parameter);
    }

    private bool OnCanLogin()
    {
        // Login is offered only while the user data is not valid; OnLoginLogout relies on this to
        // pick between login and logout.
        return !_userService.UserDataValid;
    }

    private void OnLogin()
    {
        UserLoginViewModel userLoginViewModel = new UserLoginViewModel(true);
        // The handler is detached as soon as NavigateTo returns, so only results raised during
        // that navigation reach OnUserLoginProccessed.
        userLoginViewModel.UserLoginProccessed += OnUserLoginProccessed;
        NavigationService.Current.NavigateTo(userLoginViewModel);
        userLoginViewModel.UserLoginProccessed -= OnUserLoginProccessed;
        UpdateLoginButtonText();
    }

    private bool OnCanUpdate()
    {
        return IsEnabled && (ApplicationUpdate != null);
    }

    private void OnUpdate()
    {
        // If closing all projects does not succeed, the update dialog is not shown.
        if (!AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.Model.CloseAll())
            return;

        // The window sizes to its content but is bounded to between 650x300 and 850x400, and
        // ShowDialog blocks until it is closed.
        AutoCenterWindow window = LorsaRa.UI.WPF.Helper.CreateWindow<AutoCenterWindow>(new UpdateControl(ApplicationUpdate),
                                                      System.Windows.Application.Current.MainWindow,
                                                      false,
                                                      0.0,
                                                      0.0,
                                                      ResizeMode.NoResize,
                                                      WindowStyle.SingleBorderWindow,
                                                      SizeToContent.WidthAndHeight,
                                                      WindowStartupLocation.CenterScreen);
        window.Title = ApplicationInfo.Instance.Name;
        window.AutoCenterOnlyAfterLoaded = true;
        window.UseLayoutRounding = true;
        window.MinWidth          = 650;
        window.MinHeight         = 300;
        window.MaxWidth          = 850;
        window.MaxHeight         = 400;
        window.ShowDialog();
    }

    private bool OnCanDrop(IEnumerable<string> files)
    {
        return IsEnabled;
    }

    private void OnDrop(IEnumerable<string> files)
    {
        // Each file is opened separately, so a failure, including a relative path rejected by the
        // Uri constructor, is logged and the remaining files are still tried.
        foreach (string file in files)
        {
            try
            {
                AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.Model.Open(false, new[] { new Uri(file) });
            }
            catch(Exception exception)
            {
                ApplicationLog.Instance.AddException(exception);
            }
        }
    }

    private void OnHelpItem(object parameter)
    {
        if (parameter is not Hyperlink hyperlink)
            return;

        // The manual link carries no address; it is routed to the Help command instead of being
        // launched.
        if (string.Equals(hyperlink.Tag, "Manual"))
        {
            ExecuteCommand("Help", null);
            return;
        }

        if (!string.IsNullOrEmpty(hyperlink.NavigateUri))
        {
            try
            {
                // UseShellExecute hands the address to the operating system, which opens it with
                // the default handler for its scheme.
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(hyperlink.NavigateUri) { UseShellExecute = true };
                System.Diagnostics.Process.Start(start);
            }
            catch(Exception exception)
            {
                ApplicationLog.Instance.AddException(exception);
            }
        }
    }

    private void OnHelp(object parameter)
    {
        // The as-cast gives null when there is no current project or it is of another type, and
        // that null is passed to the help viewer.
        Project.Project project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
        // StaysOpen false closes the popup when the user clicks outside it.
        Popup popup = new Popup()
        {
            Placement         = PlacementMode.Center,
            AllowsTransparency = false,
            StaysOpen          = false,
            PlacementTarget    = System.Windows.Application.Current.MainWindow,
            Child              = new HelpViewer(project)
        };
        PopupHelper.OpenAndFocus(popup);
    }

    private bool OnCanLogout()
    {
        return _userService.UserDataValid;
    }

    private void OnLogout()
    {
        BradazaMessageBoxResult answer = LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current,
                                                             Properties.Resources.LogoutQuestion,
                                                             ApplicationInfo.Instance.Name,
                                                             BradazaMessageBoxButton.YesNo,
                                                             BradazaMessageBoxImage.Question,
                                                             BradazaMessageBoxResult.None);
        // Only an explicit No cancels; any other result continues with the logout.
        if (answer == BradazaMessageBoxResult.No)
            return;

        _userService.UserName = null;
        // Free plugins keep their registration; only paid ones are cleared.
        foreach (var plugin in _pluginHost.LoadedPlugins)
        {
            if (plugin.IsFree)
                continue;

            plugin.ClearRegistration();
        }

        // The button text and plugin lists are refreshed after the user name and registrations are
        // cleared, so they show the logged-out state.
        UpdateLoginButtonText();
        _pluginHost.UpdatePluginsLists();
    }

    private void OnLoginLogout()
    {
        // Login can execute only while the user data is invalid, so one button toggles between the
        // two commands.
        if (CanExecuteCommand("Login", null))
            ExecuteCommand("Login", null);
        else
            ExecuteCommand("Logout", null);
    }

    private void OnButtonMouseEnter()
    {
        IsMouseOverButton = true;
    }

    private void OnButtonMouseLeave()
    {
        IsMouseOverButton = false;
    }

    private void OnShowMessages(object parameter)
    {
        // When the parameter is not a UIElement, the popup has no placement target.
        Popup popup = new Popup()
        {
            PlacementTarget  = parameter as UIElement,
        };
        popup.Child = new Border()
        {
            Background      = Brushes.White,
            BorderThickness = new Thickness(1.0d),
            BorderBrush     = Brushes.Gray,
            Child = new ContentControl()
            {
                Content           = Messages,
                Background        = Brushes.White,
                ContentTemplate   = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "MessagesView"),
                MaxWidth          = 400.0d,
                MaxHeight         = Math.Max(400.0d, System.Windows.Application.Current.MainWindow.ActualHeight - 100.0d),
            }
        };
        popup.StaysOpen = false;
        // OnPopupClosed removes this subscription again when the popup closes.
        popup.Closed   += OnPopupClosed;
        PopupHelper.OpenAndFocus(popup);
    }

    private void OnUserRegistrationProcessed(object sender, ValueEventArgs<UserRegistrationResult> e)
    {
        // The user name is taken only when the registration reported no error.
        if (string.IsNullOrEmpty(e.Value.ErrorMessage))
            _userService.UserName = e.Value.UserName;
    }

    /// <summary>
    /// Copies each non-empty field of the login result into the application settings; empty fields
    /// leave the existing values untouched, and address fields are written only if an address is
    /// already stored.
    /// </summary>
    private async void OnUserLoginProccessed(object sender, ValueEventArgs<UserLoginResult> e)
    {
        UserLoginResult loginResult = e.Value;
        if (loginResult == null)
            return;

        Address activeAddress = ApplicationSettings.Instance.GetValue<Address>(Helper.AddressProperty);
        if(activeAddress != null)
        {
            if (!string.IsNullOrEmpty(loginResult.City))
                activeAddress.City = loginResult.City.Invariant();
            if (!string.IsNullOrEmpty(loginResult.Street))
                activeAddress.Street = loginResult.Street.Invariant();
            if (!string.IsNullOrEmpty(loginResult.ZipCode))
                activeAddress.ZipCode = loginResult.ZipCode;
        }
        if(!string.IsNullOrEmpty(loginResult.Name))
            ApplicationSettings.Instance.SetValue(Helper.NameProperty, loginResult.Name.Invariant());
        if(!string.IsNullOrEmpty(loginResult.PhoneNumber))
            ApplicationSettings.Instance.SetValue(Helper.PhoneNumberProperty, new PhoneNumber(loginResult.PhoneNumber));
        if (!string.IsNullOrEmpty(loginResult.VATRegistrationNumber))
            ApplicationSettings.Instance.SetValue(Helper.VATRegistrationNumberProperty, new VATRegistrationNumber(loginResult.VATRegistrationNumber));
        if (!string.IsNullOrEmpty(loginResult.CompanyRegistrationNumber))
            ApplicationSettings.Instance.SetValue(Helper.CompanyRegistrationNumberProperty, new CompanyRegistrationNumber(loginResult.CompanyRegistrationNumber));
        if (!string.IsNullOrEmpty(loginResult.Email))
            ApplicationSettings.Instance.SetValue(Helper.EmailProperty, new Email(loginResult.Email));

        // The settings are written before FillFromSettings runs, so the user object is filled with
        // the values just received.
        _userService.UserName = loginResult.UserName;
        BuildingDesign.User.FillFromSettings(_userService.User);

        // Plugin lists are refreshed only after the registration check has completed.
        await _pluginHost.CheckPluginRegistrations();
        _pluginHost.UpdatePluginsLists();
    }

    private void OnApplicationSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any settings change re-reads the logo, whichever property changed.
        SetLogoFromApplicationSettings();
    }

    private void OnPopupClosed(object sender, EventArgs e)
    {
        (sender as Popup).Closed -= OnPopupClosed;
        // Runs the SetMessagesDateTime command and then UpdateRecentMessages each time the
        // messages popup closes.
        ExecuteCommand("SetMessagesDateTime", null);
        UpdateRecentMessages();
    }

    private void SetLogoFromApplicationSettings()
    {
        Logo = ApplicationSettings.Instance.GetValue<System.Windows.Media.ImageSource>(Helper.LogoProperty);
    }

    private async Task OnPurchase(IPlugin plugin)
    {
        if (plugin == null)
            return;

        // Runs Login on the application's welcome page and re-checks afterwards; if the user is
        // still not logged in, the purchase stops.
        if (!_userService.UserDataValid)
        {
            AppInitialization<BuildingDesignInitialization>.Instance.WelcomePage.ExecuteCommand("Login", null);
            if (!_userService.UserDataValid)
                return;
        }

        string userName        = _userService.UserName;
        string roleName        = DeploymentManager.FormatPluginForRoleCheck(plugin);
        string currency        = DeploymentManager.Instance.Currency;
        var    proxy           = DeploymentManager.Instance.Proxy;
        // The task is created without being started; it is passed by ref to
        // CreateBackgroundTaskViewModel, and the await below uses whatever the variable holds
        // after that call.
        var    rolePriceTask   = new Task<RolePrice>(() => LorsaRa.Common.ServerTools.Helper.GetRolePrice(userName, roleName, currency, 1, proxy));
        BackgroundTaskViewModel viewModel = Helper.CreateBackgroundTaskViewModel(ref rolePriceTask, Resources.Loading, null);
        NavigationService.Current.NavigateTo(viewModel, false);
        RolePrice rolePrice = await rolePriceTask;

        // A null price means the price could not be loaded; an error message is shown and the
        // wizard is not opened.
        if (rolePrice == null)
        {
            NavigationService.Current.ShowErrorMessageBox(Properties.Resources.FailedToLoadPrice);
            return;
        }

        var data = new PurchaseWizardData(_userService.UserName,
                                          plugin, rolePrice,
                                          "registration@company.example")
        {
            Header = Properties.Resources.PurchasePluginHeader + " " + DeploymentManager.FormatPlugin(plugin.Name, plugin.Version)
        };
        NavigationService.Current.NavigateTo(data);
    }

    private bool OnCanAddPlugin(string pluginId)
    {
        // Null and empty plugin ids keep the command disabled.
        return !String.IsNullOrEmpty(pluginId);
    }
    
    private void OnAddPlugin(string pluginId)
    {
        
    }

    /// <summary>
    /// Four links: the one tagged Manual has no address and is sent to Help by OnHelpItem, while
    /// the other three are launched through their NavigateUri.
    /// </summary>
    private static Hyperlink[] CreateHyperlinks()
    {
        return new Hyperlink[]
        {
            new() { ToolTip = Properties.Resources.Help_Manual,      Tag = "Manual" },
            new() { NavigateUri = "mailto:contact@company.example",  ToolTip = Properties.Resources.Help_WriteToUs, Tag = "Email" },
            new() { NavigateUri = "https://www.youtube.com/@example-channel/videos", ToolTip = Properties.Resources.Help_Youtube, Tag = "Youtube" },
            new() { NavigateUri = "https://www.facebook.com/example-page", ToolTip = Properties.Resources.Help_Facebook, Tag = "Facebook"}
        };
    }
    #endregion
}
