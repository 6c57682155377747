using System;
using System.IO;
using System.Linq;
using System.Net;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;

namespace LorsaRa.Data.FTP
{
	/// <summary>
	/// Transfers files to and from an FTP server. Each call opens its own connection and closes it
	/// again; the calls that take a counter try that many times before they report a failure.
	/// Remote paths may be written with either slash.
	/// </summary>
	public class FTP
	{
		private readonly FTPSettings _settings;

		public FTP(string host, string userName, string password, bool enableSsl, IWebProxy proxy)
			: this(new FTPSettings(host, userName, password, enableSsl, proxy))
		{
		}

		public FTP(FTPSettings settings)
		{
			_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		}

		public FTPSettings Settings => _settings;

		/// <summary>
		/// Creates the directory with all its missing parents; true when it exists afterwards.
		/// </summary>
		public bool CreateDirectory(string remotePath)
		{
			return Run(client => client.DirectoryExists(ToRemote(remotePath)) || client.CreateDirectory(ToRemote(remotePath), true), 1);
		}

		/// <summary>
		/// Uploads the local file, replacing a remote one of the same name, and creates the remote
		/// directory when it is missing.
		/// </summary>
		public bool UploadFile(string remotePath, string localPath, int counter = 1)
		{
			return Run(client => client.UploadFile(localPath, ToRemote(remotePath), FtpRemoteExists.Overwrite, true) == FtpStatus.Success, counter);
		}

		/// <summary>
		/// Downloads the remote file to the local path, replacing a local one.
		/// </summary>
		public bool DownloadFile(string remotePath, string localPath, int counter = 1)
		{
			return Run(client => client.DownloadFile(localPath, ToRemote(remotePath), FtpLocalExists.Overwrite) == FtpStatus.Success, counter);
		}

		/// <summary>
		/// Deletes the remote file; true also when it was not there.
		/// </summary>
		public bool DeleteFile(string remotePath, int counter = 1)
		{
			return Run(client =>
			{
				var path = ToRemote(remotePath);
				if (client.FileExists(path))
				{
					client.DeleteFile(path);
				}
				return true;
			}, counter);
		}

		/// <summary>
		/// The names of the files in the remote directory (without the directory), none when it
		/// does not exist.
		/// </summary>
		public string[] GetFiles(string remotePath)
		{
			string[] result = null;
			Run(client =>
			{
				var path = ToRemote(remotePath);
				result = client.DirectoryExists(path)
					? client.GetListing(path).Where(i => i.Type == FtpObjectType.File).Select(i => i.Name).ToArray()
					: new string[0];
				return true;
			}, 1);
			return result ?? new string[0];
		}

		private bool Run(Func<FtpClient, bool> action, int counter)
		{
			Exception last = null;
			for (int attempt = 0; attempt < System.Math.Max(1, counter); attempt++)
			{
				try
				{
					using (var client = CreateClient())
					{
						client.Connect();
						if (action(client))
						{
							return true;
						}
					}
				}
				catch (Exception e)
				{
					last = e;
				}
			}
			if (last != null)
			{
				System.Diagnostics.Trace.TraceWarning("FTP {0}: {1}", _settings.Host, last.Message);
			}
			return false;
		}

		private FtpClient CreateClient()
		{
			var address = ToUri(_settings.Host);
			var credentials = new NetworkCredential(_settings.UserName, _settings.Password);
			var port = address.IsDefaultPort || address.Port <= 0 ? 21 : address.Port;
			var config = new FtpConfig
			{
				EncryptionMode = _settings.EnableSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None,
				ValidateAnyCertificate = false,
			};

			var proxy = _settings.Proxy;
			var proxyAddress = proxy != null && !proxy.IsBypassed(address) ? proxy.GetProxy(address) : null;
			if (proxyAddress != null && proxyAddress != address)
			{
				var profile = new FtpProxyProfile
				{
					ProxyHost = proxyAddress.Host,
					ProxyPort = proxyAddress.Port,
					ProxyCredentials = proxy.Credentials?.GetCredential(proxyAddress, "Basic"),
					FtpHost = address.Host,
					FtpPort = port,
					FtpCredentials = credentials,
				};
				var proxied = new FtpClientHttp11Proxy(profile);
				proxied.Config = config;
				return proxied;
			}
			return new FtpClient(address.Host, credentials, port, config);
		}

		private static Uri ToUri(string host)
		{
			if (string.IsNullOrEmpty(host))
			{
				throw new InvalidOperationException("No FTP server is set.");
			}
			return new Uri(host.Contains("://") ? host : "ftp://" + host);
		}

		/// <summary>
		/// Paths built with Path.Combine on Windows hold backslashes; the server wants slashes.
		/// </summary>
		private static string ToRemote(string path)
		{
			return "/" + (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
		}
	}
}
