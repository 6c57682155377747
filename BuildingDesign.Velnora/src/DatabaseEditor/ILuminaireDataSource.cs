using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorsaRa.Common.Actions;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// The shared luminaire database the database editors work on: locking a part of it for one
/// user, reading and storing the groups, the log of the editing sessions and publishing.
/// </summary>
public interface ILuminaireDataSource
{
	/// <summary>
	/// The part of the database locked by this data source; null when none is.
	/// </summary>
	string LockedPath { get; }

	/// <summary>
	/// Locks <paramref name="lockPath"/> for <paramref name="userName"/>; gives the reason when it
	/// could not be locked, null when it was.
	/// </summary>
	Task<string> LockDatabase(string lockPath, string userName);

	Task UnlockDatabase();

	/// <summary>
	/// Removes the lock of <paramref name="lockPath"/>, whoever holds it.
	/// </summary>
	Task UnlockDatabaseByForce(string lockPath);

	Task<Tuple<DatabaseInfo, List<Group>>> ReadLuminaireGroups();

	Task<bool> StoreLuminaireGroups(IEnumerable<Group> groups, DatabaseInfo databaseInfo);

	/// <summary>
	/// The luminaires of the producer <paramref name="velnoraId"/> with the information of their
	/// database.
	/// </summary>
	Task<Tuple<DatabaseInfo, List<Luminaire>>> ReadLuminaires(string velnoraId);

	Task<bool> StoreLuminaires(string velnoraId, IEnumerable<Luminaire> luminaires, DatabaseInfo databaseInfo);

	/// <summary>
	/// The producers of luminaires.
	/// </summary>
	Task<List<Company>> ReadProducers();

	Task<bool> StoreProducers(IEnumerable<Company> producers);

	Task StoreSessionActions(SessionLog sessionLog, IAction[] actions);

	Task<IAction[]> ReadSessionActions(int sessionLogId);

	/// <summary>
	/// Copies the locked part of the database from the edited (beta) place to the published one.
	/// </summary>
	Task<bool> PublishLuminairesDatabase();
}
