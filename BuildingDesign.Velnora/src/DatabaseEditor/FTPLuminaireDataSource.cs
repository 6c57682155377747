/*
 * Reads and writes the shared luminaire database as compressed XML files on an FTP server, each
 * under `{remote directory}/Velnora/{path}`. Every read downloads the remote file into a temporary
 * file, opens it as a data source, queries it and deletes the file. Every write fills a new
 * temporary file and uploads it. Locking writes a Lock file holding the user name into the locked
 * folder and remembers that folder in `_lockedPath`. `PublishLuminairesDatabase` and
 * `UnlockDatabase` act only on that remembered folder, so `LockDatabase` must succeed before
 * either does anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// The luminaire database on the FTP server of the settings (<c>LuminairesDatabaseFtpPath</c>), under
/// <c>{remote directory}/Velnora</c>: a folder per producer (its Velnora id) with Luminaires.db,
/// LuminairesInfo.db and Lamps.db, Subjects/Subjects.db with the producers, Groups/ with the
/// luminaire and lamp groups and Sessions/ with the actions of the editing sessions. A locked part
/// holds a Lock file with the name of the user who locked it.
/// </summary>
public class FTPLuminaireDataSource : ILuminaireDataSource
{
	private const string LockFileName = "Lock";
	private const string LuminaireGroupsPath = "Groups/LuminaireGroups.db";

	/// <summary>
	/// The per-instance root folder; `Remote` puts `/Velnora/` after it, and publishing uses a
	/// different root.
	/// </summary>
	private readonly string _remoteDirectoryName;
	/// <summary>
	/// Optional; when null, `StoreToFile` downloads through `_ftp`. Locks, uploads and publishing
	/// always go through `_ftp`.
	/// </summary>
	private readonly IFTPBasedFileTransferService _fileTransferService;
	private readonly FTP _ftp;
	/// <summary>
	/// Set only by a successful `LockDatabase` and cleared only by `UnlockDatabase`;
	/// `UnlockDatabaseByForce` leaves it unchanged.
	/// </summary>
	private string _lockedPath;

	public FTPLuminaireDataSource(string remoteDirectoryName, IWebProxy proxy, IFTPBasedFileTransferService fileTransferService)
	{
		_remoteDirectoryName = remoteDirectoryName;
		_fileTransferService = fileTransferService;
		_ftp = new FTP(new FTPSettings(Properties.Settings.Default.LuminairesDatabaseFtpPath, null, null, false, proxy));
	}

	public string LockedPath => _lockedPath;

	#region Download

	public Task<string> StoreLuminairesToFile(string velnoraId, string fileName) => StoreToFile($"{velnoraId}/Luminaires.db", fileName);

	public Task<string> StoreLuminairesInfoToFile(string velnoraId, string fileName) => StoreToFile($"{velnoraId}/LuminairesInfo.db", fileName);

	public Task<string> StoreLampsToFile(string velnoraId, string fileName) => StoreToFile($"{velnoraId}/Lamps.db", fileName);

	public Task<string> StoreLuminairesProducersToFile(string fileName) => StoreToFile("Subjects/Subjects.db", fileName);

	public Task<string> StoreLuminaireGroupsToFile(string fileName) => StoreToFile(LuminaireGroupsPath, fileName);

	public Task<string> StoreLampGroupsToFile(string fileName) => StoreToFile("Groups/LampGroups.db", fileName);

	/// <summary>
	/// The information of the luminaire database of a producer on the server; null when there is none.
	/// </summary>
	public async Task<DatabaseInfo> ReadLuminairesInfo(string velnoraId)
	{
		string fileName = Path.GetTempFileName();
		try
		{
			// A non-null result is a failure message, so a missing or unreadable info file gives
			// null rather than an exception.
			if (await StoreToFile($"{velnoraId}/LuminairesInfo.db", fileName) != null)
			{
				return null;
			}
			return await BuildingDesign.Velnora.Helper.ReadLocalLuminairesInfoSource(fileName);
		}
		finally
		{
			// Runs on every path, including after a failed download, so no temporary file is left
			// behind.
			File.Delete(fileName);
		}
	}

	/// <summary>
	/// Downloads the remote file into <paramref name="fileName"/>; null when it was done, else what failed.
	/// </summary>
	private async Task<string> StoreToFile(string remotePath, string fileName)
	{
		// Computed before the try so both failure messages can name the full remote path.
		string remote = Remote(remotePath);
		try
		{
			string directory = Path.GetDirectoryName(fileName);
			// `GetDirectoryName` gives null or empty for a bare file name, and then no folder is
			// created.
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			bool done = _fileTransferService != null
				? await _fileTransferService.DownloadFile(remote, fileName)
				: await Task.Run(() => _ftp.DownloadFile(remote, fileName, 3));
			// Errors come back as text rather than exceptions: a false transfer result and a
			// thrown exception give the same message, and the exception is also logged.
			return done ? null : $"{BuildingDesign.Properties.Resources.DownloadingFilesFailed}: {remote}";
		}
		catch (Exception e)
		{
			ApplicationLog.Instance.AddException(e);
			return $"{BuildingDesign.Properties.Resources.DownloadingFilesFailed}: {remote}";
		}
	}

	#endregion Download

	#region Locking

	public async Task<string> LockDatabase(string lockPath, string userName)
	{
		string lockFile = Path.GetTempFileName();
		try
		{
			// A failed download means no lock is held, and the code goes on to take it. A Lock
			// file holding this same user name is rewritten rather than refused, so one user can
			// lock the same part again.
			if (await Task.Run(() => _ftp.DownloadFile(Remote($"{lockPath}/{LockFileName}"), lockFile)))
			{
				string owner = File.ReadAllText(lockFile);
				if (owner != userName)
				{
					return string.Format(Properties.Resources.DatabaseAlreadyLockedBy, owner);
				}
			}
			// A null user name is stored as an empty file.
			File.WriteAllText(lockFile, userName ?? string.Empty);
			if (!await Task.Run(() => _ftp.UploadFile(Remote($"{lockPath}/{LockFileName}"), lockFile, 3)))
			{
				return Properties.Resources.FailedToLockDatabase;
			}
			// Recorded only after the upload succeeded, so a failed lock leaves any earlier
			// `_lockedPath` in place.
			_lockedPath = lockPath;
			return null;
		}
		finally
		{
			File.Delete(lockFile);
		}
	}

	public async Task UnlockDatabase()
	{
		// Does nothing when this instance holds no lock. `_lockedPath` is cleared only after the
		// delete has finished.
		if (_lockedPath != null)
		{
			await UnlockDatabaseByForce(_lockedPath);
			_lockedPath = null;
		}
	}

	public Task UnlockDatabaseByForce(string lockPath)
	{
		// Deletes the Lock file whoever wrote it and without reading it first.
		return Task.Run(() => _ftp.DeleteFile(Remote($"{lockPath}/{LockFileName}"), 3));
	}

	#endregion Locking

	#region Groups and sessions

	public async Task<Tuple<DatabaseInfo, List<Group>>> ReadLuminaireGroups()
	{
		string fileName = Path.GetTempFileName();
		try
		{
			if (await StoreToFile(LuminaireGroupsPath, fileName) != null)
			{
				// Both items are null on a failed download, so callers must handle a null group
				// list.
				return Tuple.Create<DatabaseInfo, List<Group>>(null, null);
			}
			using var dataSource = new CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, fileName);
			dataSource.Reader.Initializators.Add(BuildingDesign.Velnora.Helper.SetupLuminairesDataSourceReaders);
			return Tuple.Create(dataSource.Query<DatabaseInfo>().FirstOrDefault(), dataSource.Query<Group>().ToList());
		}
		finally
		{
			File.Delete(fileName);
		}
	}

	public Task<bool> StoreLuminaireGroups(IEnumerable<Group> groups, DatabaseInfo databaseInfo)
	{
		return Upload(LuminaireGroupsPath, dataSource =>
		{
			dataSource.Store(databaseInfo);
			// Flattens each root group with all its descendants, so every group is stored as its
			// own record.
			foreach (Group group in groups.SelectMany(g => g.ThisAndAllChildren()))
			{
				dataSource.Store(group);
			}
		});
	}

	public async Task<Tuple<DatabaseInfo, List<Luminaire>>> ReadLuminaires(string velnoraId)
	{
		var databaseInfo = await ReadLuminairesInfo(velnoraId);
		// Two separate downloads. A missing info file gives a null `Item1` even when the
		// luminaires load.
		return Tuple.Create(databaseInfo, await Read($"{velnoraId}/Luminaires.db", dataSource => dataSource.Query<Luminaire>().ToList()));
	}

	public async Task<bool> StoreLuminaires(string velnoraId, IEnumerable<Luminaire> luminaires, DatabaseInfo databaseInfo)
	{
		// `&&` short-circuits, so the info file is uploaded only after the luminaires were; if the
		// first upload fails, the server keeps its old info file.
		return await Upload($"{velnoraId}/Luminaires.db", dataSource =>
			{
				foreach (Luminaire luminaire in luminaires)
				{
					dataSource.Store(luminaire);
				}
			})
			&& await Upload($"{velnoraId}/LuminairesInfo.db", dataSource => dataSource.Store(databaseInfo));
	}

	public Task<List<Company>> ReadProducers() => Read("Subjects/Subjects.db", dataSource => dataSource.Query<Company>().ToList());

	public Task<bool> StoreProducers(IEnumerable<Company> producers)
	{
		return Upload("Subjects/Subjects.db", dataSource =>
		{
			foreach (Company producer in producers)
			{
				dataSource.Store(producer);
			}
		});
	}

	/// <summary>
	/// Reads the database file <paramref name="remotePath"/> by <paramref name="read"/>; null when
	/// it could not be had.
	/// </summary>
	private async Task<T> Read<T>(string remotePath, Func<XMLDataSourceBase, T> read) where T : class
	{
		string fileName = Path.GetTempFileName();
		try
		{
			// Any download failure gives null to the caller, never an exception.
			if (await StoreToFile(remotePath, fileName) != null)
			{
				return null;
			}
			using var dataSource = new CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, fileName);
			dataSource.Reader.Initializators.Add(BuildingDesign.Velnora.Helper.SetupLuminairesDataSourceReaders);
			return read(dataSource);
		}
		finally
		{
			File.Delete(fileName);
		}
	}

	public Task StoreSessionActions(SessionLog sessionLog, IAction[] actions)
	{
		return Upload($"Sessions/{sessionLog.Id}.db", dataSource =>
		{
			foreach (IAction action in actions)
			{
				dataSource.Store(action);
			}
		});
	}

	public async Task<IAction[]> ReadSessionActions(int sessionLogId)
	{
		string fileName = Path.GetTempFileName();
		try
		{
			if (await StoreToFile($"Sessions/{sessionLogId}.db", fileName) != null)
			{
				// A failed download gives an empty array, so callers cannot tell a missing session
				// file from an empty one.
				return new IAction[0];
			}
			using var dataSource = new CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, fileName);
			dataSource.Reader.Initializators.Add(BuildingDesign.Velnora.Helper.SetupLuminairesDataSourceReaders);
			return dataSource.Query<IAction>().ToArray();
		}
		finally
		{
			File.Delete(fileName);
		}
	}

	/// <summary>
	/// Writes a new database file by <paramref name="fill"/> and uploads it to <paramref name="remotePath"/>.
	/// </summary>
	private async Task<bool> Upload(string remotePath, Action<XMLDataSourceBase> fill)
	{
		string fileName = Path.GetTempFileName();
		try
		{
			// `GetTempFileName` creates an empty file; deleting it leaves only the unique name for
			// the data source to write to.
			File.Delete(fileName);
			// The data source is disposed before the upload begins, so the upload reads the file
			// only after the data source has released it.
			using (var dataSource = new CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, fileName))
			{
				BuildingDesign.Velnora.Helper.SetupLuminairesDataSourceWriters(dataSource);
				fill(dataSource);
			}
			return await Task.Run(() => _ftp.UploadFile(Remote(remotePath), fileName, 3));
		}
		catch (Exception e)
		{
			ApplicationLog.Instance.AddException(e);
			// Exceptions while writing or uploading are logged and reported as false.
			return false;
		}
		finally
		{
			File.Delete(fileName);
		}
	}

	#endregion Groups and sessions

	/// <summary>
	/// Copies the files of the locked part from this (the edited) remote directory to the published one.
	/// </summary>
	public async Task<bool> PublishLuminairesDatabase()
	{
		if (_lockedPath == null)
		{
			return false;
		}
		// Built without `Remote`, because `Remote` would prefix this instance's own root rather
		// than the published one.
		string published = $"{DeploymentManager.RemoteDataDirectoryNameStable}/Velnora/{_lockedPath}";
		return await Task.Run(() =>
		{
			bool success = true;
			// The Lock file is skipped so that the published copy does not appear locked.
			foreach (string file in _ftp.GetFiles(Remote(_lockedPath)).Where(f => f != LockFileName))
			{
				string fileName = Path.GetTempFileName();
				// `&&` skips the upload when the download fails. `&=` keeps the loop going, so one
				// failed file makes the result false while the remaining files are still copied.
				success &= _ftp.DownloadFile(Remote($"{_lockedPath}/{file}"), fileName, 3)
					&& _ftp.UploadFile($"{published}/{file}", fileName, 3);
				File.Delete(fileName);
			}
			return success;
		});
	}

	/// <summary>
	/// For example, root "data" and path "12/Lamps.db" give "data/Velnora/12/Lamps.db".
	/// </summary>
	private string Remote(string path) => $"{_remoteDirectoryName}/Velnora/{path}";
}
