using System;
using System.IO;
using System.Net;

namespace LorsaRa.Common.IO
{
	public static partial class Helper
	{
		/// <summary>
		/// Opens the resource at <paramref name="uri"/>: a local file as a file stream with the given access, any
		/// other address through a web client (read: the downloaded content, write: the upload).
		/// </summary>
		public static Stream GetWebStream(this Uri uri, FileAccess access)
		{
			if (uri.IsFile)
				return new FileStream(uri.LocalPath, access == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate, access);
#pragma warning disable SYSLIB0014
			var client = new WebClient();
#pragma warning restore SYSLIB0014
			return access == FileAccess.Read ? client.OpenRead(uri) : client.OpenWrite(uri);
		}
	}
}
