using System.Net;

namespace LorsaRa.Data.FTP
{
	/// <summary>
	/// Where and how an FTP server is reached: its address (such as "ftp://host" or "ftp://host:21"),
	/// the account, whether the connection is encrypted and the proxy to go through.
	/// </summary>
	public class FTPSettings
	{
		public FTPSettings(string host, string userName, string password, bool enableSsl, IWebProxy proxy)
		{
			Host = host;
			UserName = userName;
			Password = password;
			EnableSsl = enableSsl;
			Proxy = proxy;
		}

		public string Host { get; }

		public string UserName { get; }

		public string Password { get; }

		public bool EnableSsl { get; }

		public IWebProxy Proxy { get; }
	}
}
