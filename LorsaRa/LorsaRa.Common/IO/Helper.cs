using System;
using System.IO;
using System.IO.Packaging;
using System.Net;

namespace LorsaRa.Common.IO
{
	public static class Helper
	{
		/// <summary>
		/// Adds to <paramref name="package"/> the part <paramref name="name"/> holding the content of
		/// <paramref name="content"/> from its current position; an existing part of that name is replaced.
		/// </summary>
		public static void AddPart(Package package, string name, string contentType, Stream content, CompressionOption compression)
		{
			ValidationHelper.ValidateNonNullArgument(package, nameof(package));
			ValidationHelper.ValidateNonNullArgument(content, nameof(content));

			Uri uri = PartUri(name);
			if (package.PartExists(uri))
			{
				package.DeletePart(uri);
			}
			var part = package.CreatePart(uri, contentType, compression);
			using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
			{
				content.CopyTo(stream);
			}
		}

		/// <summary>
		/// The content of the part <paramref name="name"/> of <paramref name="package"/>.
		/// </summary>
		/// <exception cref="InvalidOperationException">The package has no such part.</exception>
		public static Stream GetPart(Package package, string name)
		{
			ValidationHelper.ValidateNonNullArgument(package, nameof(package));
			return package.GetPart(PartUri(name)).GetStream(FileMode.Open, FileAccess.Read);
		}

		/// <summary>
		/// <paramref name="fileName"/> with each character that a file name cannot hold replaced by
		/// <paramref name="replacement"/>.
		/// </summary>
		public static string ReplaceInvalidFileNameChars(string fileName, char replacement)
		{
			ValidationHelper.ValidateNonNullArgument(fileName, nameof(fileName));
			var invalid = Path.GetInvalidFileNameChars();
			var chars = fileName.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				// Characters that Windows refuses in file names are replaced on every system.
				if (Array.IndexOf(invalid, chars[i]) >= 0 || "<>:\"/\\|?*".IndexOf(chars[i]) >= 0 || chars[i] < ' ')
				{
					chars[i] = replacement;
				}
			}
			return new string(chars);
		}

		static Uri PartUri(string name) => PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));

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
