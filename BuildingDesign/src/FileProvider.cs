using System;
using System.Collections.Generic;
using System.IO;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene;

namespace BuildingDesign
{
    /// <summary>
    /// Poskytuje funkce pro práci se soubory na disku a v Internetu.
    /// </summary>
    public class FileProvider
    {
        /// <summary>
        /// Keyed by remote path. Each entry holds the final local path and every callback waiting
        /// on that download. An entry exists only while a download is in flight.
        /// </summary>
        Dictionary<string, Tuple<string, List<Action<string, bool>>>> _fileDownloadItems;

        #region Constructors
        private FileProvider()
        {
            _fileDownloadItems = new Dictionary<string, Tuple<string, List<Action<string, bool>>>>();
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Singleton.
        /// </summary>
        public static FileProvider Instance = new FileProvider();
        #endregion Methods

        #region Downloading
        /// <summary>
        /// Stáhne soubor z Internetu.
        /// </summary>
        /// <param name="remotePath">Lokace ve světové síti.</param>
        /// <param name="localPath">Lokace v souborovém systému pro ukládání souboru.</param>
        /// <param name="onDownloaded">Funkce vyvolaná v okamžiku, kdy je tento požadavek uspokojen.</param>
        public void DownloadFileAsync(string remotePath, string localPath, Action<string, bool> onDownloaded)
        {
            // All access to the pending map goes through this lock, both here and in the
            // completion handler.
            lock (_fileDownloadItems)
            {
                // A second request for a URL already in flight starts no new download. Its
                // callback is added and will be told about the first request's local path and
                // result.
                if (_fileDownloadItems.TryGetValue(remotePath, out var destination))
                {
                    if (onDownloaded != null)
                    {
                        destination.Item2.Add(onDownloaded);
                    }
                }
                else
                {
                    // The temporary file is named after the remote path as well, so downloads into
                    // files of the same name do not share it. The completion handler rebuilds the
                    // same path, so both places must build it through TempPath.
                    var temp = TempPath(remotePath, localPath);
                    var dir = Path.GetDirectoryName(temp);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    var client = DeploymentManager.Instance.CreateWebClient();
                    client.DownloadFileCompleted += OnFileDownloadCompleted;
                    var actions = new List<Action<string, bool>>();
                    if (onDownloaded != null)
                    {
                        actions.Add(onDownloaded);
                    }
                    // The entry must be registered before the download starts, so the completion
                    // handler can always find it.
                    _fileDownloadItems[remotePath] = new Tuple<string, List<Action<string,bool>>>(localPath, actions);
                    
                    // The remote path is passed as the user state. The completion handler uses it
                    // to find the entry.
                    client.DownloadFileAsync(new Uri(remotePath), temp, 3, remotePath);
                }
            }
        }

        /// <summary>
        /// Určuje, zda předmětný soubor je třeba stáhnout z Internetu do lokálního úložiště.
        /// </summary>
        /// <param name="fullLocalPath">Plná cesta k podpůrnému souboru v lokálním úložišti.</param>
        /// <returns>Soubor se má stáhnout (<c>true</c>) / Soubor se nemusí stahovat (<c>false</c>).</returns>
        public bool NeedsToDownloadFile(string fullLocalPath)
        {
            // Only the file's presence counts. Size and age are not checked.
            if (!File.Exists(fullLocalPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Poskytne lokální cestu podpůrného souboru (<see cref="ImageData"/>).
        /// </summary>
        /// <param name="localPathPrefix">Počáteční lokální cesta prostředí jako celku (nelze použít jako lokální adresář plugin).</param>
        /// <param name="uri">Lokální cesta k podpůrnému souboru (nelze použít i jako lokální adresář plugin).</param>
        /// <param name="isAbsolutePath">Poskytuje informaci o tom, zda <paramref name="uri"/> je absolutní cesta a tím pádem lokální.</param>
        /// <returns>Lokální cesta podpůrného souboru.</returns>
        public static string GetLocalPath(string localPathPrefix, Uri uri, out bool isAbsolutePath)
        {
            isAbsolutePath = false;
            string localPath = null;
            // A null uri or an empty prefix gives null. The same happens with a blank relative uri
            // or an exception.
            if ((uri != null) && !String.IsNullOrEmpty(localPathPrefix))
            {
                try
                {
                    isAbsolutePath = uri.IsAbsoluteUri;
                    if (isAbsolutePath)
                    {
                        // An absolute uri is used as is, and the prefix is ignored.
                        localPath = uri.LocalPath;
                    }
                    else if (!String.IsNullOrWhiteSpace(uri.OriginalString))
                    {
                        localPath = Path.Combine(localPathPrefix, uri.OriginalString);
                    }

                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                }
            }

            return localPath;
        }

        /// <summary>
        /// Poskytne vzdálenou cestu podpůrného souboru (<see cref="ImageData"/>).
        /// </summary>
        /// <param name="pluginId">Identifikátor zdroje (pluginu)...</param>
        /// <param name="uri">Cesta k podpůrnému souboru...</param>
        /// <returns>Vzdálená cesta podpůrného souboru.</returns>
        public static string GetRemotePath(string pluginId, Uri uri)
        {
            if (String.IsNullOrEmpty(pluginId) || uri == null)
            {
                return null;
            }

            string originalString = uri.OriginalString;
            string appName = DeploymentManager.Instance.ApplicationName;

            // For example, an application name "A", plugin "p" and uri "x.png" give the images
            // address of the settings followed by A, p, Data and x.png.
            return Path.Combine(Properties.Settings.Default.ImagesUrl, appName, pluginId, "Data", originalString);
        }

        /// <summary>
        /// The temporary file of a download: the local file name behind a hash of the remote path,
        /// which only one download in flight has.
        /// </summary>
        private static string TempPath(string remotePath, string localPath)
        {
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(remotePath)));
            return Path.Combine(DeploymentManager.Instance.TempDirectory, hash + "_" + Path.GetFileName(localPath));
        }

        private void OnFileDownloadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            lock (_fileDownloadItems)
            {
                var client = sender as WebClientEx;
                var remotePath = e.UserState as string;
                // Each download uses its own client, so the client is unhooked and disposed here
                // once it finishes.
                client.DownloadFileCompleted -= OnFileDownloadCompleted;
                client.Dispose();

                // An unknown state means there is nothing to notify.
                if (!_fileDownloadItems.TryGetValue(remotePath, out var item))
                {
                    return;
                }

                // The entry is removed before the callbacks run. A callback that asks for the same
                // URL again therefore starts a new download. The lock is re-entrant on the same
                // thread.
                _fileDownloadItems.Remove(remotePath);

                bool success = !e.Cancelled && e.Error == null;
                if (success)
                {
                    try
                    {
                        var localPath = item.Item1;
                        var temp = TempPath(remotePath, localPath);
                        var dir = Path.GetDirectoryName(localPath);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        // Any existing file is deleted first, because File.Move fails when the
                        // target already exists.
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }

                        File.Move(temp, localPath);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                    }
                }
                else
                {
                    // On failure or cancellation, any partial temporary file is removed.
                    try
                    {
                        var name = Path.GetFileName(item.Item1);
                        if (!String.IsNullOrEmpty(name))
                        {
                            File.Delete(TempPath(remotePath, item.Item1));
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                    }
                }

                // Callbacks run on the completion thread while the lock is held, and they run on
                // failure too, with success false. A slow callback delays every other download
                // request.
                foreach (var onDownloaded in item.Item2)
                {
                    onDownloaded.Invoke(item.Item1, success);
                }
            }
        }
        #endregion Downloading
    }
}
