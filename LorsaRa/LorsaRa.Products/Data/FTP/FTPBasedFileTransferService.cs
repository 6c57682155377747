using System.Threading.Tasks;

namespace LorsaRa.Data.FTP
{
	/// <summary>
	/// Fetches files from the FTP server of the databases (the server is the one of the settings).
	/// </summary>
	public interface IFTPBasedFileTransferService
	{
		/// <summary>
		/// Downloads the remote file to the local path; false when it could not be had.
		/// </summary>
		Task<bool> DownloadFile(string remotePath, string localPath);

		/// <summary>
		/// The names of the files in the remote directory.
		/// </summary>
		Task<string[]> GetFiles(string remoteDirectory);
	}

	/// <summary>
	/// The file transfer of <see cref="IFTPBasedFileTransferService"/> done by <see cref="FTP"/>,
	/// off the calling thread; each transfer is tried three times.
	/// </summary>
	public class FTPBasedFileTransferService : IFTPBasedFileTransferService
	{
		private readonly FTP _ftp;

		public FTPBasedFileTransferService(FTPSettings settings)
		{
			_ftp = new FTP(settings);
		}

		public Task<bool> DownloadFile(string remotePath, string localPath) => Task.Run(() => _ftp.DownloadFile(remotePath, localPath, 3));

		public Task<string[]> GetFiles(string remoteDirectory) => Task.Run(() => _ftp.GetFiles(remoteDirectory));
	}
}
