/*
 * Downloads a luminaire catalogue as XML from the configured base URL. For each article element it
 * downloads the Eulumdat file, converts it into a Luminaire, attaches a cached product image and
 * assigns ids, collecting the results in a list. TalratixImportComputation runs this import inside
 * a Computation: RunFunction blocks until the asynchronous import finishes and turns its outcome
 * into a ComputationResult. GetURLs supplies each article's relative file and image paths, and
 * progress is reported once per article.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using System.Net;
using System.Threading.Tasks;
using System.Xml;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class TalratixImport
{
    /// <summary>
    /// Scans every url element under the article: typ ldt sets the ldt path and typ foto sets the
    /// image path. A later match overwrites an earlier one, and both paths stay empty when nothing
    /// matches.
    /// </summary>
    private static void GetURLs(XmlElement articleNode, out string ldt, out string image)
    {
        var urlNodes = articleNode.GetElementsByTagName("url");

        ldt = string.Empty;
        image = string.Empty;

        foreach (XmlElement urlNode in urlNodes)
        {
            string type = urlNode.GetAttribute("typ");

            if (type == "ldt")
                ldt = urlNode.InnerText;
            else if (type == "foto")
                image = urlNode.InnerText;
        }
    }

    public class TalratixImportComputation : Computation
    {
        private DatabaseInfo _databaseInfo;
        private int _producerId;

        public TalratixImportComputation(TaskScheduler computeScheduler, TaskScheduler reportScheduler, DatabaseInfo databaseInfo, int producerId) : base(computeScheduler, reportScheduler)
        {
            _databaseInfo = databaseInfo;
            _producerId = producerId;
            RunFunction = i =>
                          {
                              Task<List<Luminaire>> import = OnImportTalratix(_databaseInfo, _producerId);
                              import.Wait();

                              // Cancellation and a null list both give an unsuccessful result,
                              // even when some luminaires were already imported. The import
                              // returns null after any exception outside the per-article handling.
                              if (CancelationPending || import.Result == null)
                                  return new ComputationResult(false, null);

                              return new ComputationResult(true, import.Result);
                          };
        }

        private async Task<List<Luminaire>> OnImportTalratix(DatabaseInfo databaseInfo, int producerId)
        {
            List<Luminaire> luminaires = new List<Luminaire>();
            try
            {
                string baseUrl = Properties.Settings.Default.TalratixUrl;
                string xlmUrl = baseUrl + "talratix-cad-live/talratix-cad-light-live_cz.xml";

                WebClient client = new WebClient();

                ReportProgress(0, "Downloading database file.");

                byte[] databaseBytes = await client.DownloadDataTaskAsync(new Uri(xlmUrl));

                XmlDocument databaseXML = new XmlDocument();
                databaseXML.Load(new StreamReader(new MemoryStream(databaseBytes)));

                var articleNodes = databaseXML.GetElementsByTagName("article");

                List<string> failedImport = new List<string>();

                // Ids continue from the database's last used id. With LastUsedVelnoraId 100, this
                // starts at 101, and the pre-increment below gives the first imported luminaire
                // 102 and the next 103.
                int velnoraId = databaseInfo.LastUsedVelnoraId + 1;

                Dictionary<string, string> images = new Dictionary<string, string>();

                State.StepsTotal = articleNodes.Count + 2;

                for (int i = 0; i < articleNodes.Count; i++)
                {
                    var articleNode = articleNodes[i] as XmlElement;

                    // Stopping here keeps the luminaires imported so far, but RunFunction then
                    // reports the run as unsuccessful.
                    if (CancelationPending)
                        break;

                    string id = articleNode.GetAttribute("id");

                    string? description = articleNode.GetElementsByTagName("description")?.FirstOrDefault<XmlElement>()?.InnerText;

                    // Get URLs
                    GetURLs(articleNode, out string ldt, out string image);

                    if (string.IsNullOrEmpty(ldt))
                        ldt = $"ldt/l_{id}.ldt".ToLower();

                    // Import luminaire.
                    try
                    {
                        // The path is appended to the base URL, and the StreamReader detects the
                        // text encoding from any byte order mark.
                        string content = new StreamReader(new MemoryStream(await client.DownloadDataTaskAsync(new Uri(baseUrl + ldt)), true)).ReadToEnd();
                        Luminaire luminaire = LorsaRa.Products.Electrical.Helper.ImportFromEulumdat(content);

                        if (!string.IsNullOrEmpty(description))
                            luminaire.Name = new MultiCulture<string>(description);

                        // Set luminaire image.
                        try
                        {
                            // Images are cached by their relative path, so an image shared by
                            // several articles is downloaded once and reused.
                            if (!images.TryGetValue(image, out string? localImage))
                            {
                                string tempPath = Path.GetFullPath(Path.GetTempPath());
                                localImage = Path.GetFullPath(Path.Combine(tempPath, image));

                                // Both paths are fully resolved first, so a relative image path
                                // whose parent segments lead out of the temporary folder is
                                // rejected before anything is written.
                                if (!localImage.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("Image path is outside of the temporary folder.");

                                string directoryPath = Path.GetDirectoryName(localImage);

                                if (!Directory.Exists(directoryPath))
                                    Directory.CreateDirectory(directoryPath);
                                // Any failure while fetching or copying the image is caught below,
                                // so the luminaire is still added, just without this image.
                                await client.DownloadFileTaskAsync(baseUrl + image, localImage);

                                images[image] = localImage;
                            }

                            // Copy image to VELNORA library.
                            LuminaireDatabaseEditorViewModel.CopyAndSetLuminaireImage(luminaire, localImage, producerId);
                        }
                        catch
                        {
                            // ignored
                        }

                        lock (luminaires)
                        {
                            luminaire.SetValue(Helper.InternalIdProperty, id);
                            LuminaireDatabaseEditorViewModel.SanitizeImportedLuminaire(luminaire, ldt, ++velnoraId);

                            luminaires.Add(luminaire);
                        }
                    }
                    catch
                    {
                        // A failed download or conversion skips the article and records its id,
                        // and the article still counts toward progress.
                        failedImport.Add(id);
                    }
                    State.IncrementProgress();
                    ReportProgress(State.Progress, $"Processing luminaires: {i}/{articleNodes.Count}.");
                }
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return null!;
            }
            return luminaires;
        }
    }
}
