using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Data.FTP;

namespace LorsaRa.Common.WelcomePage
{
	/// <summary>
	/// Gives the messages of the welcome page in a culture.
	/// </summary>
	public interface IMessagesSource
	{
		/// <summary>
		/// The messages in <paramref name="culture"/>, the newest first; null when they could not be had.
		/// </summary>
		Task<Message[]> LoadMessagesAsync(CultureInfo culture);
	}

	/// <summary>
	/// The messages of an application kept on an FTP server, one file "Messages.db" a culture in
	/// the folder of the application.
	/// </summary>
	public class MessagesSource : IMessagesSource
	{
		public const string MessagesFileName = "Messages.db";

		public MessagesSource(string applicationName, string remoteFolder, FTPSettings settings)
		{
			ValidationHelper.ValidateNonNullArgument(settings, nameof(settings));
			ApplicationName = applicationName;
			RemoteFolder = remoteFolder;
			Settings = settings;
		}

		public string ApplicationName { get; }

		public string RemoteFolder { get; }

		public FTPSettings Settings { get; }

		public Task<Message[]> LoadMessagesAsync(CultureInfo culture)
		{
			ValidationHelper.ValidateNonNullArgument(culture, nameof(culture));
			string remotePath = Path.Combine(RemoteFolder ?? string.Empty, culture.TwoLetterISOLanguageName, MessagesFileName).Replace('\\', '/');
			return Task.Run(() =>
			{
				string localPath = Path.GetTempFileName();
				try
				{
					if (!new FTP(Settings).DownloadFile(remotePath, localPath, 3))
					{
						return null;
					}
					return Parse(File.ReadAllBytes(localPath));
				}
				catch (Exception exception)
				{
					ApplicationLog.Instance.AddException(exception);
					return null;
				}
				finally
				{
					File.Delete(localPath);
				}
			});
		}

		/// <summary>
		/// The messages stored in <paramref name="buffer"/>, the newest first.
		/// </summary>
		public static Message[] Parse(byte[] buffer)
		{
			using (var source = new CompressedXmlBuffer(buffer))
			{
				source.Reader.Initializators.Add(reader =>
				{
					Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
					reader.Activators[typeof(Message).ToString()] = new Message.Activator();
					reader.Activators.AddArrayActivator<Message>();
				});
				var messages = source.Query<Message>().ToList();
				messages.Sort();
				return messages.ToArray();
			}
		}
	}
}
