/*
 * Downloads the narration audio for a tutorial's comments. Each comment text is hashed into a file
 * name, and that name is combined with a remote and a local folder for the given culture. The
 * whole list is then handed to the web client, and the method waits until the completion handler
 * signals. Download errors are logged, not thrown, and both the client and the event are disposed
 * at the end.
 */
using LorsaRa.Common;
using BuildingDesign.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingDesign.Tutorials
{
	public class SoundsDownloadService : ISoundsDownloadService
	{
		private IHashService _hashService;


		public SoundsDownloadService(IHashService hashService)
		{
			_hashService = hashService;
		}


		public async Task DownloadSounds(string tutorialId, IList<string> comments, CultureInfo culture)
		{
			var webclient = new WebClientEx();

			// Event to signal the asynchronous file downloads are done
			var allDownloadedEvent = new AutoResetEvent(false);

			var remoteUris = new List<Uri>();
			var localPaths = new List<string>();

			string remoteFolderPath = Helper.CreateRemoteFolderPath(tutorialId, culture);
			string localFolderPath = Helper.CreateLocalFolderPath(tutorialId, culture);

			// If the local folder cannot be created, the method returns without downloading
			// anything.
			if (!BuildingDesign.Helper.CreateDirectory(localFolderPath))
				return;

			var soundFileNames = comments.Select(c => _hashService.HashStringWithoutApplicationNameSufix(c)).ToArray();
			foreach (var remoteId in soundFileNames)
			{
				remoteUris.Add(new Uri(Path.Combine(remoteFolderPath, $"{remoteId}.mp3")));
				localPaths.Add(Path.Combine(localFolderPath, $"{remoteId}.mp3"));
			}

			webclient.DownloadFileCompleted += (s, e) =>
			                                                  {
				                                                  if (e.Error != null)
				                                                  {
					                                                  ApplicationLog.Instance.AddException(e.Error);
				                                                  }

				                                                  allDownloadedEvent.Set();
			                                                  };

			// With no comments there is nothing to fetch, so the wait is skipped; otherwise it
			// would block on an event that is never set.
			if (remoteUris.Count > 0)
			{
				webclient.DownloadFilesAsync(remoteUris, localPaths, 3);

				// The blocking WaitOne runs on a pool thread through Task.Run, so the awaiting
				// caller is not blocked.
				await Task.Run(() => allDownloadedEvent.WaitOne());
			}

			webclient.Dispose();
			allDownloadedEvent.Dispose();
		}
	}
}
