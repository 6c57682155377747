/*
 * Asks the server which plugins the current user may use and applies each verdict: storing a
 * certification key, loading the plugin, clearing or rechecking its registration, or trying a
 * license reset when all licenses are in use. Server results are matched to plugins by position,
 * relying on CreateRoleData listing plugins in the same order. Free plugins skip the verdict and
 * only get a key. After the loop the plugin host refreshes its lists; the early returns for a
 * failed check or a cleared application skip that refresh.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.ServerTools;

using BuildingDesign.Properties;
using BuildingDesign.Plugin;

using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Globalization;

namespace BuildingDesign.Services
{
    public class PluginRegistrationService : IPluginRegistrationService
    {
        #region fields

        private IHashService _hashService;
        private IUserService _userService;

        #endregion fields

        #region construction

        public PluginRegistrationService(IHashService hashService, IUserService userService)
        {
            _hashService = hashService;
            _userService = userService;
        }

        #endregion construction

        #region methods

        public async Task RegisterPlugins(IPlugin[] plugins)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(plugins, "plugins");

            // The role data carries the user name, each plugin's id-and-version string and current
            // certification key, plus the application name and a language code.
            var results = await LorsaRa.Common.ServerTools.Helper.CheckUserRole(CreateRoleData(plugins, _userService.UserName, DeploymentManager.Instance.ApplicationName), DeploymentManager.Instance.Proxy);

            if (results == null) {

                ApplicationLog.Instance.AddEntry("Failed to check user roles.");
                return;

            } else if (AppInitialization<BuildingDesignInitialization>.Instance?.WelcomePage == null) {

                ApplicationLog.Instance.AddEntry("Application cleared before plugins verification has completed.");
                return;
            }

            for (Int32 i = 0, n = results.Length; i < n; ++i) {

                IPlugin plugin = plugins[i];
                RoleVerificationResultData result = results[i];

                // A free plugin keeps the server's serial id when one is returned; otherwise a
                // local key is built from deployment id, plugin id and major.minor version. It is
                // not passed to LoadPlugin here.
                if (plugin.IsFree == true) {

                    String certificationKey = result.SerialId;

                    if (String.IsNullOrEmpty(certificationKey)) {

                        certificationKey = GenerateCertificationKey(plugin.Id, plugin.Version);
                    }

                    plugin.CertificationKey = certificationKey;
                    continue;
                }

                switch (result.Result) {

                    case RoleVerificationResult.Recognized:

                        plugin.CertificationKey = result.SerialId;
                        AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.LoadPlugin(plugin);
                        break;

                    // The license limit has been exceeded, so the key is cleared and the plugin is
                    // not loaded.
                    case RoleVerificationResult.AllLicensesUsedLimitExceeded:

                        plugin.CertificationKey = null;
                        break;

                    case RoleVerificationResult.Unknown:
                    case RoleVerificationResult.NotRecognized:

                        plugin.RecheckRegistration();
                        break;

                    case RoleVerificationResult.AllLicensesUsed:

                        // The reset request names the plugin by the same string as the role check;
                        // for example, id Acoustics at version 2.3.1 gives "Acoustics 2.3".
                        var pluginData = FormatPluginForRoleCheck(plugin);
                        LicenseResetData[] resetLicenceData = null;

                        using (WebClientEx webClient = CreateWebClient()) {

                            resetLicenceData = await LorsaRa.Common.Helper.ProcessAsync(webClient, LorsaRa.Common.ServerTools.Helper.ResetLicenses, _userService.UserName, pluginData, AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler, false);
                        }

                        Boolean showAllLicencesUsedWindow = false;

                        // A null result or any count other than exactly one falls back to the
                        // all-licenses-used window.
                        if ((resetLicenceData == null) || (resetLicenceData.Length != 1)) {

                            showAllLicencesUsedWindow = true;

                        } else {

                            LicenseResetData licenseResetData = resetLicenceData[0];
                            switch (licenseResetData.Result) {

                                case LicenseResetResult.Successful:

                                    LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current, Resources.AllLicensesUsed_SuccessfulReset, plugin.Name,
                                        BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Information, BradazaMessageBoxResult.None);

                                    // After a successful reset, the serial id from the original
                                    // role check is reused as the key.
                                    plugin.CertificationKey = result.SerialId;
                                    AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.LoadPlugin(plugin);
                                    break;

                                case LicenseResetResult.LimitExceeded:

                                    LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current, Resources.AllLicensesUsed_LimitExceeded, plugin.Name,
                                        BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Warning, BradazaMessageBoxResult.None);

                                    plugin.ClearRegistration();
                                    break;

                                default:

                                    showAllLicencesUsedWindow = true;
                                    break;
                            }
                        }

                        if (showAllLicencesUsedWindow == true) {

                            // The window is shown through navigation, and the registration is
                            // cleared once NavigateTo returns.
                            AllLicenceUsedViewModel vm = new AllLicenceUsedViewModel(_userService, plugin.Name, DeploymentManager.Instance.ApplicationName);

                            NavigationService.Current.NavigateTo(vm, true);

                            plugin.ClearRegistration();
                        }

                        break;

                    default: break;
                }
            }

            AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.UpdatePluginsLists();
        }

        private WebClientEx CreateWebClient()
        {
            // Each reset request gets a new client that uses the deployment proxy; the caller
            // disposes it through using.
            WebClientEx webClient = new WebClientEx
            {
                Proxy = DeploymentManager.Instance.Proxy
            };

            webClient.Headers.Add(HttpRequestHeader.UserAgent, String.Format("Bradaza MS Software / BuildingDesign (version: {0})", DeploymentManager.Instance.ApplicationName));

            return webClient;
        }

        private String GenerateCertificationKey(string pluginId, Version pluginVersion)
        {
            // Only the major and minor version enter the key, so 2.3.0 and 2.3.7 of one plugin in
            // one deployment give the same key; Hash also appends the application name.
            return _hashService.Hash(String.Format("Deployment ID : {0}, Plugin ID : {1}, PluginVersion : {2}.{3}", DeploymentManager.Instance.DeploymentId, pluginId, pluginVersion.Major, pluginVersion.Minor));
        }

        #endregion methods

        #region helpers

        private static String FormatPluginForRoleCheck(IPlugin plugin)
        {
            return String.Format("{0} {1}.{2}", plugin.Id, plugin.Version.Major, plugin.Version.Minor);
        }

        private static UserRoleData CreateRoleData(IPlugin[] plugins, String userName, String applicationName)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(applicationName, "applicationName");

            CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // A specific culture is replaced by its parent, so de-AT becomes de before the
            // two-letter language code is taken.
            if (currentCulture.IsNeutralCulture == false) {

                currentCulture = currentCulture.Parent;
            }

            // Names and keys are parallel arrays in plugin order, which lets the server results be
            // read back by index.
            var pluginNames = plugins.Select(p => FormatPluginForRoleCheck(p)).ToArray();
            var pluginCertificationKeys = plugins.Select(p => p.CertificationKey).ToArray();

            return new UserRoleData(userName, pluginNames, pluginCertificationKeys,
                applicationName, currentCulture.TwoLetterISOLanguageName);
        }
        #endregion helpers
    }
}
