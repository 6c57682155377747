/*
 * Gathers deployment settings: local plugin-data and user-settings folders, remote data URLs, the
 * web client identity and proxy, a temp folder for downloaded installers, and string encryption.
 * Downloads made with CreateWebClient land in TempDirectory. InstallFilesAsync then runs the
 * version-sorted installers from there in a task and raises InstallationCompleted on the
 * main-thread scheduler. Encryption uses a lazily built AES instance whose key and IV derive from
 * WMI board and user-account data, tying stored values to that machine and account.
 * _clearingTempDirectoryAsync couples PrepareTempDirectory to the background clear.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Encryption;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.ServerTools;
using LorsaRa.Products;
using BuildingDesign.Plugin;
using BuildingDesign.Properties;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingDesign
{
    public class DeploymentManager : NotifyPropertyChangeSimple
    {
        public static DeploymentManager Instance;

        #region Public events

        public event EventHandler InstallationCompleted;

        #endregion

        #region Private fields

        private ServerDataState _serverDataState;
        private string _deploymentId;
        /// <summary>
        /// Base64 of an ASCII credential string, computed once in the static constructor and
        /// exposed through WebCredentials.
        /// </summary>
        private static readonly string _webCredentials;
        private string _pluginDataDirectory;
        private string _userSettingsDirectory;
        private string _applicationName;
        private string _webclientIdentifier;
        private string _remoteDataDirectoryName;
        private string _remoteDataPath;
        private SymmetricAlgorithm _aes;
        private IWebProxy _proxy;
        /// <summary>
        /// Set while the background clear runs and reset by a continuation on the main-thread
        /// scheduler; PrepareTempDirectory and ClearTempDirectoryAsync both read it.
        /// </summary>
        private bool _clearingTempDirectoryAsync = false;

        #endregion

        #region Static fields

        private static string _remoteDataDirectoryNameBeta;
        private static string _remoteDataDirectoryNameStable;
        private static string _remoteDataPathBeta;
        private static string _remoteDataPathStable;
        private static string _installationsFTPPath;
        private static string _imagesFTPPath;

        #endregion

        #region Constructor

        static DeploymentManager()
        {
            _webCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("BuildingDesign:PASSWORD_PLACEHOLDER"));

            _remoteDataDirectoryNameBeta = "BuildingDesign";
            _remoteDataDirectoryNameStable = "BuildingDesign";

            // The beta and stable remote paths differ only in the folder name passed to
            // CreateRemoteDataPath, while both directory names are equal.
            _remoteDataPathBeta = CreateRemoteDataPath("BuildingDesign-Beta");
            _remoteDataPathStable = CreateRemoteDataPath("BuildingDesign");

            // The FTP paths are read from application settings once, when the type is first used.
            _installationsFTPPath = Properties.Settings.Default.InstallationsFtpPath;
            _imagesFTPPath = Properties.Settings.Default.ImagesFtpPath;
        }

        private System.Text.StringBuilder _stringBuilder = new System.Text.StringBuilder();

        public DeploymentManager()
        {
            // No name here contains "Beta", so IsBeta returns false for instances built by this
            // constructor.
            _applicationName = "BuildingDesign";
            _remoteDataDirectoryName = _applicationName;
            _remoteDataPath = CreateRemoteDataPath(_applicationName);
            // The result is the fixed vendor name followed by " / BuildingDesign (version: 441)",
            // sent as the user agent by CreateWebClient.
            _webclientIdentifier = string.Format("{0} / {1} (version: {2})", "Brightfield Works", _applicationName, BuildingDesignVersion.ToString());

            // UseInstallationsFolders is fixed to true, so plugin data goes under the per-machine
            // common application data folder and settings under the per-user local one; the else
            // branch would put both in the program folder.
            if (UseInstallationsFolders)
            {
                _pluginDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brightfield Works", _applicationName);
                _userSettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brightfield Works", _applicationName);
            }
            else
            {
                _userSettingsDirectory = ApplicationInfo.Instance.Folder;
                _pluginDataDirectory = ApplicationInfo.Instance.Folder;
            }

            BuildingDesign.Plugin.PluginDataMigrationHelper.Init(_applicationName);

            // Both folders are created here so later members can assume they exist; TempDirectory,
            // a child of PluginDataDirectory, is created separately by PrepareTempDirectory.
            if (!Directory.Exists(PluginDataDirectory)) Directory.CreateDirectory(PluginDataDirectory);
            if (!Directory.Exists(UserSettingsDirectory)) Directory.CreateDirectory(UserSettingsDirectory);
        }

        #endregion

        #region Public propeties

        #region Public static properties

        public static string WebCredentials
        {
            get { return _webCredentials; }
        }

        #endregion

        public string RemoteDataPath
        {
            get { return _remoteDataPath; }
        }

        public string RemoteDataDirectoryName
        {
            get { return _remoteDataDirectoryName; }
        }

        public string PluginDataDirectory
        {
            get { return _pluginDataDirectory; }
        }

        public string TempDirectory
        {
            get { return Path.Combine(PluginDataDirectory, "Temp"); }
        }

        public string UserSettingsDirectory
        {
            get { return _userSettingsDirectory; }
        }

        public ServerDataState ServerDataState
        {
            get { return _serverDataState; }
            // The second argument is true only when the new value differs from the stored one.
            set { this.SetValue("ServerDataState", !(value == _serverDataState), value, ref this._serverDataState); }
        }

        public string DeploymentId
        {
            get
            {
                // Computed once and cached: the baseboard's model, manufacturer, name and serial
                // joined by '-'. If WMI throws or yields no string value, the machine name
                // concatenated with the OS version string is used.
                if (_deploymentId == null)
                {
                    try { _deploymentId = GetHardwareId("Win32_BaseBoard", new string[] { "Model", "Manufacturer", "Name", "SerialNumber" }); }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                    }
                    if (_deploymentId == null)
                        _deploymentId = Environment.MachineName + Environment.OSVersion;
                }

                return _deploymentId;
            }
        }

        public int BuildingDesignVersion
        {
            get { return 441; }
        }

        public string ApplicationName
        {
            get { return _applicationName; }
        }

        public IWebProxy Proxy
        {
            get { return _proxy; }
        }

        /// <summary>
        /// The user agent the program's web requests name.
        /// </summary>
        public string WebClientIdentifier
        {
            get { return _webclientIdentifier; }
        }

        public bool UseInstallationsFolders
        {
            get { return true; }
        }

        public string Currency
        {
            get
            {
                // The culture is read on every call, so a Czech UI language gives CZK and any
                // other language gives EUR.
                if (CultureSelector.Instance.Culture.TwoLetterISOLanguageName == "cs") return "CZK";
                return "EUR";
            }
        }

        public static string RemoteDataPathBeta
        {
            get { return _remoteDataPathBeta; }
        }

        public static string RemoteDataPathStable
        {
            get { return _remoteDataPathStable; }
        }

        public static string RemoteDataDirectoryNameBeta
        {
            get { return _remoteDataDirectoryNameBeta; }
        }

        public static string RemoteDataDirectoryNameStable
        {
            get { return _remoteDataDirectoryNameStable; }
        }

        public static string InstallationsFtpPath
        {
            get { return _installationsFTPPath; }
        }

        public static string ImagesFtpPath
        {
            get { return _imagesFTPPath; }
        }

        #endregion

        /// <summary>
        /// Uses the stored proxy settings, or defaults when none are stored. The settings decrypt
        /// their saved password through DecryptString. Resolution is probed against a fixed test
        /// address. The resulting proxy is kept for CreateWebClient even when resolution returns
        /// false.
        /// </summary>
        public async Task<bool> ResolveProxy()
        {
            var proxySettings = ApplicationSettings.Instance.GetValue<ProxySettings>(Helper.ProxyConfigurationProperty);
            if (proxySettings == null) proxySettings = new ProxySettings();
            proxySettings.DecryptPasswordFunc = DecryptString;
            var resolved = await proxySettings.ResolveProxyAsync(new System.Uri("https://www.google.com"));
            _proxy = proxySettings.Proxy;
            return resolved;
        }

        public bool PrepareTempDirectory(bool deleteExistingFiles)
        {
            // Each of the ten passes sleeps 100 ms only while a clear is running, so this waits at
            // most about one second before giving up.
            for (int i = 0; i < 10; i++)
            {
                if (_clearingTempDirectoryAsync)
                    System.Threading.Thread.Sleep(100);
            }
            if (_clearingTempDirectoryAsync)
                return false;
            var tempDirectory = TempDirectory;
            if (Directory.Exists(tempDirectory))
            {
                if (deleteExistingFiles)
                {
                    // The listing is copied to an array before deleting, and TryDeleteFile logs
                    // each failure so one locked file does not stop the loop.
                    foreach (var file in Directory.EnumerateFiles(tempDirectory).ToArray())
                    {
                        TryDeleteFile(file);
                    }
                }
                return true;
            }

            // A missing folder is created and marked hidden; only files directly inside it are
            // ever removed above.
            Directory.CreateDirectory(tempDirectory).Attributes |= FileAttributes.Hidden;
            return true;
        }

        public void ClearTempDirectoryAsync()
        {
            // Returns at once if a clear is already running, the folder is missing, or it holds no
            // top-level files.
            if (_clearingTempDirectoryAsync)
                return;

            var tempDirectory = TempDirectory;
            if (!Directory.Exists(tempDirectory))
                return;

            var filesToDelete = Directory.EnumerateFiles(tempDirectory).ToArray();
            if (filesToDelete.IsNullOrEmpty())
                return;

            var task = new Task((files) =>
                {
                    // Files are deleted in parallel, then the whole folder is removed recursively;
                    // a failure there is logged and the flag is still reset by the continuation.
                    Parallel.ForEach(files as string[], (file) => { TryDeleteFile(file); });
                    try
                    {
                        var tempDirecotry = TempDirectory;
                        if (Directory.Exists(tempDirecotry))
                            Directory.Delete(tempDirecotry, true);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.Instance.AddException(exception);
                    }
                }, filesToDelete, TaskCreationOptions.LongRunning);
            // The continuation is attached and the flag set before Start, so the flag is always
            // true by the time the reset can run.
            task.ContinueWith((t) => { return _clearingTempDirectoryAsync = false; }, AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler);
            _clearingTempDirectoryAsync = true;
            task.Start(AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler);
        }

        public bool IsBeta()
        {
            return _applicationName.Contains("Beta");
        }

        public bool IsCertificationKeyValid(string certificationKey, string pluginId, System.Version pluginVersion)
        {
            // True when the user service reports valid user data and any non-null key is given;
            // the key text, plugin id and version take no part.
            return AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IUserService>().UserDataValid && certificationKey != null;
        }

        public string GetLocalFilePath(string pluginId, System.Version pluginVersion)
        {
            // Example: plugin "P" version 1.2.3 gives Temp\P_1.2.3.exe, the pattern
            // GetSortedPluginInstallationFiles parses back.
            return Path.Combine(TempDirectory, pluginId + "_" + pluginVersion.ToString() + ".exe");
        }

        public string GetLocalBuildingDesignUpdateFilePath(bool oldName = false)
        {
            // Both updater names are excluded by GetSortedPluginInstallationFiles, so
            // InstallFilesAsync never runs them.
            if (oldName)
                return Path.Combine(TempDirectory, "BuildingDesign.exe");
            return Path.Combine(TempDirectory, "BuildingDesignUpdate.exe");
        }

        #region App client interface

        public WebClientEx CreateWebClient()
        {
            // Each client carries the proxy from ResolveProxy, null until that has run, and the
            // identifier as user agent.
            var webClient = new WebClientEx
            {
                Proxy = Proxy,
                Headers = { { HttpRequestHeader.UserAgent, _webclientIdentifier } }
            };

            return webClient;
        }

        public void DownloadFilesAsync(System.Collections.Generic.List<System.Uri> filesToDownload, System.Collections.Generic.List<string> localFilePaths, string message, AsyncCompletedEventHandler completedHandler)
        {
            // With an empty or null list it returns without starting anything, so completedHandler
            // is never raised.
            if (filesToDownload.IsNullOrEmpty()) return;
            var webClient = CreateWebClient();
            var viewModel = new MultiDownloadProgressViewModel(webClient, message);

            webClient.DownloadFileCompleted += completedHandler;
            webClient.DownloadFilesAsync(filesToDownload, localFilePaths, 3);
            NavigationService.Current.NavigateTo(viewModel, false);
        }

        #endregion

        #region Public methods

        public void Clear()
        {
            // After disposal the next EncryptString or DecryptString rebuilds the instance from
            // the same identifiers, giving the same key.
            if (_aes != null)
            {
                _aes.Dispose();
                _aes = null;
            }
        }

        public string EncryptString(string value)
        {
            // Null or empty input is returned unchanged; other output is Base64 of the cipher
            // bytes, which DecryptString reverses.
            if (string.IsNullOrEmpty(value)) return value;
            return Convert.ToBase64String(LorsaRa.Common.Encryption.Helper.Encrypt(value, Aes, System.Text.Encoding.UTF8));
        }

        public string DecryptString(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Input that is not valid Base64 makes Convert.FromBase64String throw FormatException
            // before any decryption.
            return LorsaRa.Common.Encryption.Helper.Decrypt(Convert.FromBase64String(value), Aes, System.Text.Encoding.UTF8);
        }

        public bool HasWriteAccessToApplicationFiles()
        {
            // The random file name avoids touching existing files; any exception while creating
            // means no write access, while a failed cleanup is only logged.
            var path = Path.Combine(ApplicationInfo.Instance.Folder, Path.GetRandomFileName());
            try { File.Create(path).Close(); }
            catch
            {
                return false;
            }

            TryDeleteFile(path);
            return true;
        }

        public void InstallFilesAsync(string message)
        {
            var dir = TempDirectory;
            // With no temp folder, or no installer whose name parses, the completion event fires
            // at once.
            if (!Directory.Exists(dir))
            {
                OnInstallationCompleted();
                return;
            }

            var files = Directory.EnumerateFiles(dir, "*.exe");
            var installationFiles = GetSortedPluginInstallationFiles(files);
            if (installationFiles.IsNullOrEmpty())
            {
                OnInstallationCompleted();
                return;
            }

            // Installers run one after another, each awaited, in version order with silent and
            // logging switches. The first failure stops the rest, is logged and shown in an error
            // box. The task is handed unstarted to the installation view model, and its
            // continuation raises the event whatever the result.
            var task = new Task<bool>((userState) =>
            {
                var filesToInstall = userState as string[];
                try
                {
                    foreach (var file in filesToInstall)
                    {
                        using (var process = Process.Start(file, "/Log /VerySilent")) { process.WaitForExit(); }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                    NavigationService.Current.ShowMessageBox(new MessageBoxData(Resources.InstallationFailed, "BuildingDesign", BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Error));
                    return false;
                }

                return true;
            }, installationFiles);

            task.ContinueWith(t => { OnInstallationCompleted(); }, AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler);
            NavigationService.Current.NavigateTo(InstallationViewModel.CreateInstallationViewModel(task, message), false);
        }

        #region Plugins

        public string[] GetSortedPluginInstallationFiles(System.Collections.Generic.IEnumerable<string> allFiles)
        {
            if (allFiles.IsNullOrEmpty()) return new string[] { };

            // Both updater paths and names not ending in ".exe" are dropped before version
            // parsing.
            var filteredPaths = LorsaRa.Common.Collections.Helper.Except(allFiles, new string[] { GetLocalBuildingDesignUpdateFilePath(), GetLocalBuildingDesignUpdateFilePath(true) }).Where(f => f.EndsWith(".exe")).ToList();
            var versions = new List<System.Version>();
            for (int i = 0; i < filteredPaths.Count; i++)
            {
                var filePath = filteredPaths[i];
                // The version is the text between the first '_' and the first ".exe" of the whole
                // path; a path lacking either is dropped.
                var versionIndex = filePath.IndexOf("_");
                var versionEndIndex = filePath.IndexOf(".exe");
                if (versionIndex < 0 || versionEndIndex < 0)
                {
                    filteredPaths.RemoveAt(i);
                    // Stepping back after RemoveAt keeps the next path from being skipped and
                    // keeps versions aligned by index with filteredPaths.
                    i--;
                    continue;
                }
                System.Version version;
                if (!System.Version.TryParse(filePath.Substring(versionIndex + 1, versionEndIndex - versionIndex - 1), out version))
                {
                    filteredPaths.RemoveAt(i);
                    i--;
                    continue;
                }
                versions.Add(version);
            }

            var result = filteredPaths.ToArray();
            // Sorting result by the parallel version keys orders numerically, so P_1.10.0 comes
            // after Q_1.2.0.
            System.Array.Sort(versions.ToArray(), result);
            return result;
        }

        public static bool IsInvisibleUpdate(System.Version installedVersion, System.Version availableVersion)
        {
            return installedVersion.Major == availableVersion.Major
                && installedVersion.Minor == availableVersion.Minor
                && installedVersion.Build == availableVersion.Build
                && installedVersion.Revision != availableVersion.Revision;
        }

        public static bool IsFreeUpdate(System.Version installedVersion, System.Version availableVersion, IPluginDescription plugin)
        {
            return true;
        }

        public static PluginPriceKey PriceListKey(string pluginId, System.Version version)
        {
            // Prices key on major and minor only, so 3.2.0 and 3.2.9 share one price entry.
            return new PluginPriceKey(pluginId, version.Major, version.Minor);
        }

        #endregion

        public static string FormatPlugin(string pluginName, System.Version pluginVersion)
        {
            return string.Format("{0} {1}.{2}.{3}", pluginName, pluginVersion.Major, pluginVersion.Minor, pluginVersion.Revision);
        }

        public static void TryDeleteFile(string path)
        {
            // Every exception is logged and swallowed so callers carry on.
            try { File.Delete(path); }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
            }
        }

        public static string CreateRemoteDataPath(string folderName)
        {
            // Trailing slashes on the configured base are trimmed so exactly one separates it from
            // the folder: base "data/" or "data" with folder "X" both give "data/X/".
            return Properties.Settings.Default.RemoteDataUrl.TrimEnd('/') + "/" + folderName + "/";
        }

        public static bool ShouldAskToUpdate(DateTime updateDateTime)
        {
            // Days counts whole days of the elapsed span, so 23 hours gives false and 24 hours
            // true; a future date gives a negative span and false.
            return DateTime.Now.Subtract(updateDateTime).Days >= 1;
        }

        public static string FormatPluginForRoleCheck(IPlugin plugin)
        {
            // Role checks identify a plugin by id and major.minor, e.g. "P 2.3", so builds and
            // revisions share one role.
            return string.Format("{0} {1}.{2}", plugin.Id, plugin.Version.Major, plugin.Version.Minor);
        }

        public static UserRoleData CreateRoleData(IPlugin[] plugins, string userName, string applicationName)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(applicationName, "applicationName");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // A specific culture such as cs-CZ is replaced by its neutral parent cs before the
            // two-letter name is taken.
            if (!culture.IsNeutralCulture) culture = culture.Parent;

            // The formatted strings and certification keys are parallel arrays in the order of
            // plugins.
            var pluginsAsStrings = plugins.Select((plugin) => FormatPluginForRoleCheck(plugin)).ToArray();
            var certificationKeys = plugins.Select(plugin => plugin.CertificationKey).ToArray();

            return new UserRoleData(userName, pluginsAsStrings, certificationKeys, applicationName, culture.TwoLetterISOLanguageName);
        }

        #endregion

        #region Private properties

        private SymmetricAlgorithm Aes
        {
            get
            {
                // Built on first use in CBC mode with PKCS7 padding. Key and IV are SHA-512
                // prefixes of a label plus one shared suffix, so the same machine and account
                // always give the same pair and later sessions can decrypt stored values. With the
                // default 256-bit key and 128-bit block, CreateKey takes 32 and 16 bytes.
                if (_aes == null)
                {
                    _aes = System.Security.Cryptography.Aes.Create();
                    _aes.Mode = CipherMode.CBC;
                    _aes.Padding = PaddingMode.PKCS7;

                    var suffix = GetAESKeySuffix(DeploymentId);
                    _aes.Key = CreateKey(_aes.KeySize / 8, "Key" + suffix);
                    _aes.IV = CreateKey(_aes.BlockSize / 8, "Initialization vector" + suffix);
                }
                return _aes;
            }
        }

        #endregion

        #region Private methods

        private string GenerateCertificationKey(string pluginId, System.Version pluginVersion)
        {
            // Hashes deployment id, plugin id and major.minor, so the value differs per machine
            // and per minor version but not per build.
            return AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IHashService>().Hash(
                string.Format("Deployment ID : {0}, Plugin ID : {1}, PluginVersion : {2}.{3}", DeploymentId, pluginId, pluginVersion.Major, pluginVersion.Minor));
        }

        private void OnInstallationCompleted()
        {
            if (InstallationCompleted != null) InstallationCompleted(this, EventArgs.Empty);
        }

        private static string GetHardwareId(string wmiClass, string[] wmiProperties)
        {
            string result = null;

            // Enumeration stops after 100 instances or at the 10-second timeout.
            using (var mc = new ManagementClass(wmiClass))
            {
                var options = new System.Management.EnumerationOptions();
                options.Timeout = new TimeSpan(0, 0, 10);

                var matchedBaseBoards = new ManagementBaseObject[100];
                using (var moc = mc.GetInstances(options))
                {
                    var index = 0;
                    foreach (var mo in moc)
                    {
                        matchedBaseBoards[index] = mo;
                        index++;

                        if (index == matchedBaseBoards.Length) break;
                    }

                    // Values are joined property by property across instances: boards A and B give
                    // ModelA-ModelB-ManufacturerA-ManufacturerB and so on. Non-string values are
                    // skipped, and null is returned when none is a string.
                    foreach (var wmiProperty in wmiProperties)
                        foreach (var baseBoard in matchedBaseBoards)
                        {
                            // Slots are filled in order, so the first empty slot marks the end of
                            // the instances.
                            if (baseBoard == null) break;

                            try
                            {
                                var manufacturer = baseBoard[wmiProperty];
                                if (manufacturer is string)
                                    if (string.IsNullOrEmpty(result))
                                    {
                                        result = manufacturer as string;
                                    }
                                    else
                                    {
                                        result = result + "-" + (manufacturer as string);
                                    }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.Instance.AddException(ex);
                            }
                        }
                }
            }
            return result;
        }

        private static string GetAESKeySuffix(string deploymentId)
        {
            string hardwareId;
            // The user-account fields are joined the same way; if the query throws, the current
            // user name is used instead. The deployment id is appended in either case.
            try { hardwareId = GetHardwareId("Win32_UserAccount", new string[] { "Caption", "Name", "Domain", "InstallDate" }); }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                hardwareId = Environment.UserName;
            }
            return hardwareId + deploymentId;
        }

        private static byte[] CreateKey(int size, string key)
        {
            using (var sha = SHA512.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                // A SHA-512 hash is 64 bytes, so any size up to 64 is its prefix and larger sizes
                // throw.
                if (hash.Length >= size)
                {
                    var result = new byte[size];
                    Array.Copy(hash, result, size);
                    return result;
                }
                else
                {
                    throw new System.NotImplementedException("Unable to create secure key longer than 64 bytes.");
                }
            }
        }

        #endregion
    }
}
