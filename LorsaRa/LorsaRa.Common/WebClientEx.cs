using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace LorsaRa.Common
{
	/// <summary>
	/// A web client whose transfers are tried again a given number of times before they fail.
	/// </summary>
	public class WebClientEx : WebClient
	{
		static T Retry<T>(int attempts, Func<T> action)
		{
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					return action();
				}
				catch (WebException) when (attempt < attempts)
				{
				}
			}
		}

		// The awaits go on where the transfer began, so that the events of the client are raised
		// on the synchronization context of its caller, as by WebClient.
		static async Task<T> RetryAsync<T>(int attempts, Func<Task<T>> action)
		{
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					return await action();
				}
				catch (WebException) when (attempt < attempts)
				{
				}
			}
		}

		public void DownloadFile(string address, string fileName, int counter)
		{
			Retry(counter, () =>
			{
				DownloadFile(address, fileName);
				return true;
			});
		}

		public byte[] DownloadData(string address, int counter)
		{
			return Retry(counter, () => DownloadData(address));
		}

		public Task<byte[]> DownloadDataTaskAsync(string address, int counter)
		{
			return RetryAsync(counter, () => DownloadDataTaskAsync(address));
		}

		/// <summary>
		/// The download of one file by <see cref="DownloadFilesAsync(IList{Uri}, IList{string}, int, object)"/>:
		/// its completion ends the download and is not raised.
		/// </summary>
		sealed class Transfer : TaskCompletionSource
		{
		}

		protected override void OnDownloadFileCompleted(AsyncCompletedEventArgs e)
		{
			if (e.UserState is not Transfer transfer)
			{
				base.OnDownloadFileCompleted(e);
			}
			else if (e.Cancelled)
			{
				transfer.SetCanceled();
			}
			else if (e.Error != null)
			{
				transfer.SetException(e.Error);
			}
			else
			{
				transfer.SetResult();
			}
		}

		/// <summary>
		/// Downloads <paramref name="address"/> in the background, trying <paramref name="counter"/>
		/// times; <see cref="WebClient.DownloadFileCompleted"/> tells the end with
		/// <paramref name="userToken"/>, on the synchronization context of the caller.
		/// </summary>
		public void DownloadFileAsync(Uri address, string fileName, int counter, object userToken)
		{
			_ = DownloadFilesAsync(new[] { address }, new[] { fileName }, counter, userToken);
		}

		/// <summary>
		/// Downloads the files one after the other in the background, trying each
		/// <paramref name="counter"/> times; <see cref="WebClient.DownloadFileCompleted"/> tells the
		/// end of all of them, on the synchronization context of the caller.
		/// </summary>
		public void DownloadFilesAsync(IList<Uri> addresses, IList<string> fileNames, int counter)
		{
			ValidationHelper.ValidateNonNullArgument(addresses, nameof(addresses));
			ValidationHelper.ValidateNonNullArgument(fileNames, nameof(fileNames));
			_ = DownloadFilesAsync(addresses, fileNames, counter, null);
		}

		async Task DownloadFilesAsync(IList<Uri> addresses, IList<string> fileNames, int counter, object userToken)
		{
			Exception error = null;
			try
			{
				for (int i = 0; i < addresses.Count; i++)
				{
					var address = addresses[i];
					var fileName = fileNames[i];
					await RetryAsync(counter, async () =>
					{
						var transfer = new Transfer();
						DownloadFileAsync(address, fileName, transfer);
						await transfer.Task;
						return true;
					});
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}
			OnDownloadFileCompleted(new AsyncCompletedEventArgs(error, error is OperationCanceledException, userToken));
		}
	}

	/// <summary>
	/// How the program reaches the internet: directly, through the system proxy or through a
	/// proxy given here.
	/// </summary>
	public class ProxySettings : XML.ISerializable
	{
		public enum ProxyMode
		{
			System,
			None,
			Manual,
		}

		public ProxySettings()
		{
			Mode = ProxyMode.System;
		}

		public ProxyMode Mode { get; set; }

		/// <summary>
		/// The address of the proxy given here, such as "http://proxy:8080".
		/// </summary>
		public string Address { get; set; }

		public string UserName { get; set; }

		/// <summary>
		/// The password as stored, encrypted.
		/// </summary>
		public string EncryptedPassword { get; set; }

		/// <summary>
		/// Decrypts the stored password.
		/// </summary>
		public Func<string, string> DecryptPasswordFunc { get; set; }

		/// <summary>
		/// The proxy found by <see cref="ResolveProxyAsync"/>.
		/// </summary>
		public IWebProxy Proxy { get; private set; }

		/// <summary>
		/// Finds the proxy to use for <paramref name="address"/>; false when the settings give none
		/// that can be used.
		/// </summary>
		public Task<bool> ResolveProxyAsync(Uri address)
		{
			try
			{
				switch (Mode)
				{
					case ProxyMode.None:
						Proxy = null;
						return Task.FromResult(true);
					case ProxyMode.Manual:
						if (string.IsNullOrEmpty(Address))
						{
							return Task.FromResult(false);
						}
						var proxy = new WebProxy(Address);
						if (!string.IsNullOrEmpty(UserName))
						{
							string password = EncryptedPassword == null ? null : DecryptPasswordFunc?.Invoke(EncryptedPassword) ?? EncryptedPassword;
							proxy.Credentials = new NetworkCredential(UserName, password);
						}
						Proxy = proxy;
						return Task.FromResult(true);
					default:
						var systemProxy = WebRequest.GetSystemWebProxy();
						systemProxy.Credentials = CredentialCache.DefaultCredentials;
						Proxy = systemProxy.IsBypassed(address) ? null : systemProxy;
						return Task.FromResult(true);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.AddException(ex);
				return Task.FromResult(false);
			}
		}

		public void Serialize(XML.ISerializationData data)
		{
			data.Add(Mode, nameof(Mode));
			data.Add(Address, nameof(Address));
			data.Add(UserName, nameof(UserName));
			data.Add(EncryptedPassword, nameof(EncryptedPassword));
		}

		/// <summary>
		/// Builds <see cref="ProxySettings"/> objects.
		/// </summary>
		public class Activator : XML.IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(XML.IDeserializationData data)
			{
				return new ProxySettings
				{
					Mode = data.GetPropertyValue(nameof(Mode), ProxyMode.System),
					Address = data.GetPropertyValue<string>(nameof(Address), null),
					UserName = data.GetPropertyValue<string>(nameof(UserName), null),
					EncryptedPassword = data.GetPropertyValue<string>(nameof(EncryptedPassword), null),
				};
			}

			public void FillProperties(XML.IDeserializationData data, object item)
			{
			}
		}
	}
}
