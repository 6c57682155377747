/*
 * Tracks a web client's download under a given header and shows a failure message box when the
 * download ends with an error.
 */
using System.ComponentModel;
using System.Net;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
	public class MultiDownloadProgressViewModel : DownloadProgressViewModel
	{
		public MultiDownloadProgressViewModel(WebClientEx webClient, object header)
		{
			LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(webClient, "webClient");
			WebClient = webClient;
			base.Header = header;
		}

		protected override void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			WebClient = null;
			base.OnDownloadCompleted(sender, e);
			// A cancelled download shows nothing even when an error is set. The client reference
			// is dropped before the base handling runs.
			if (!e.Cancelled && e.Error != null)
			{
				LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current, Properties.Resources.DownloadingFilesFailed, DeploymentManager.Instance.ApplicationName, BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Hand, BradazaMessageBoxResult.None);
			}
		}
	}
}
