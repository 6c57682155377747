using System;
using System.Threading.Tasks;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Keeps the local luminaire databases of the producers up to date with the remote ones.
	/// </summary>
	public interface ILuminaireDatabaseUpdateService
	{
		/// <summary>
		/// Replaces the local luminaire database of the producer by the remote one, described by
		/// <paramref name="databaseInfo"/>.
		/// </summary>
		Task DownloadDatabase(int supplierId, bool luminairesAreInFreeDB, DatabaseInfo databaseInfo);

		/// <summary>
		/// The information of the local and of the remote luminaire database of the producer; null
		/// when the remote one can't be had.
		/// </summary>
		Task<Tuple<DatabaseInfo, DatabaseInfo>> GetLocalAndRemoteDatabaseInfos(int supplierId);
	}
}
