/*
 * Keeps backup copies of project documents in a Backup folder under the plugin data directory, and
 * lists or empties that folder. Each project remembers its backup file name as a property, so
 * repeated backups of one project overwrite the same file. The folder path is recomputed from
 * DeploymentManager on each access.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;

using System;
using System.IO;
using System.Linq;

namespace BuildingDesign.Services
{
    /// <summary>
    /// Default implementation of <see cref="IProjectBackupService"/>.
    /// </summary>
    public class ProjectBackupService : IProjectBackupService
    {
        /// <summary>
        /// Provides access to the project backup directory.
        /// </summary>
        public String BackupDirectory
        {
            get { return Path.Combine(DeploymentManager.Instance.PluginDataDirectory, "Backup"); }
        }

        /// <summary>
        /// Backs up specified documents.
        /// </summary>
        /// <param name="documents">Documents to be backed up.</param>
        public void BackupDocuments(IDocument[] documents)
        {
            // Null or empty input does nothing, and the folder is not created in that case.
            if (documents.IsNullOrEmpty() == true) {

                return;
            }

            String backupDirectory = this.BackupDirectory;

            if (Directory.Exists(backupDirectory) == false) {

                Directory.CreateDirectory(backupDirectory);
            }

            foreach (IDocument document in documents) {

                try {

                    // A failure for one document, including Data that is not a Project, is logged
                    // in the catch, and the remaining documents are still backed up.
                    Project.Project project = document.Data as Project.Project;
                    String backupFileName = project.Value<String>(Project.Helper.BackupFileNameProperty);

                    if (String.IsNullOrEmpty(backupFileName) == true) {

                        // A fresh name is drawn until none exists in the folder; for example, a
                        // random k3j2x1ab.q4z becomes k3j2x1ab.bdg. The name is stored on the
                        // project so later backups reuse it.
                        do {

                            backupFileName = Path.GetRandomFileName();
                            backupFileName = Path.ChangeExtension(backupFileName, ".bdg");

                        } while (File.Exists(Path.Combine(backupDirectory, backupFileName)) == true);

                        project.SetValueFast(Project.Helper.BackupFileNameProperty, backupFileName);
                    }

                    document.Factory.Backup(document, new Uri(Path.Combine(backupDirectory, backupFileName)));
                }
                catch (Exception exc) {

                    ApplicationLog.Instance.AddException(exc);
                }
            }
        }

        /// <summary>
        /// Clears backup directory.
        /// </summary>
        public void ClearBackupDirectory()
        {
            String backupDirectory = this.BackupDirectory;

            if (Directory.Exists(backupDirectory) == false) {

                return;
            }

            // The file list is copied to an array before deleting, so the directory is not
            // enumerated while files are removed.
            foreach (String backupFile in Directory.EnumerateFiles(backupDirectory).ToArray()) {

                DeploymentManager.TryDeleteFile(backupFile);
            }
        }

        /// <summary>
        /// Gets array of backup files.
        /// </summary>
        /// <returns>Backup files.</returns>
        public String[] GetBackupFiles()
        {
            String backupDirectory = this.BackupDirectory;

            if (Directory.Exists(backupDirectory) == true) {

               // Only files directly in the folder are returned, not those in subfolders; a
               // missing folder gives an empty array.
               return Directory.EnumerateFiles(backupDirectory).ToArray();
            }

            return Array.Empty<String>();
        }
  }
}
