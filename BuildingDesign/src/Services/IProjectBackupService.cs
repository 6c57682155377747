/*
 * Backs up documents, lists backup files and clears the backup directory.
 */
using LorsaRa.Common.Documents;

namespace BuildingDesign.Services
{
    public interface IProjectBackupService
    {
        void BackupDocuments(IDocument[] documents);
        string[] GetBackupFiles();

        void ClearBackupDirectory();
    }
}
