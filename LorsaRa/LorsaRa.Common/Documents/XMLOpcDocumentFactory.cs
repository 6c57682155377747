using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Documents
{
	/// <summary>
	/// Stores documents as packages (Open Packaging Conventions) whose part "Document.xml" holds the
	/// document written by <see cref="Writer"/>; other parts may be added on saving.
	/// </summary>
	public class XMLOpcDocumentFactory : IDocumentFactory
	{
		const string DocumentPartName = "Document.xml";
		const string BinaryDataPartName = "Document.bin";

		readonly Func<IDocument> _createNew;

		public XMLOpcDocumentFactory(Func<IDocument> createNew, DocumentType documentType, List<DocumentType> importTypes, List<DocumentType> exportTypes)
		{
			ValidationHelper.ValidateNonNullArgument(createNew, nameof(createNew));
			ValidationHelper.ValidateNonNullArgument(documentType, nameof(documentType));
			_createNew = createNew;
			DocumentType = documentType;
			ImportTypes = importTypes ?? new List<DocumentType>();
			ExportTypes = exportTypes ?? new List<DocumentType>();
		}

		public DocumentType DocumentType { get; }

		public IList<DocumentType> ImportTypes { get; }

		public IList<DocumentType> ExportTypes { get; }

		public Reader Reader { get; } = new Reader();

		public Writer Writer { get; } = new Writer();

		/// <summary>
		/// The compression of the parts written.
		/// </summary>
		public CompressionOption Compression { get; set; } = CompressionOption.Normal;

		public IDocument CreateNew()
		{
			var document = _createNew();
			if (document != null)
			{
				document.Factory = this;
			}
			return document;
		}

		public IDocument Open(Uri uri)
		{
			ValidationHelper.ValidateNonNullArgument(uri, nameof(uri));
			bool readOnly = false;
			IDocument document;
			using (var stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				document = DoOpen(stream, ref readOnly);
			}
			if (document != null)
			{
				document.Factory = this;
				document.Uri = readOnly ? null : uri;
				document.IsChanged = false;
			}
			return document;
		}

		/// <summary>
		/// Reads the document from the package in <paramref name="stream"/>; null when
		/// <see cref="OnOpenStart"/> refuses the package.
		/// </summary>
		/// <param name="readOnly">Set when the document must not be saved back where it was read from.</param>
		protected virtual IDocument DoOpen(Stream stream, ref bool readOnly)
		{
			using (var package = Package.Open(stream, FileMode.Open, FileAccess.Read))
			{
				if (!OnOpenStart(package))
				{
					return null;
				}
				IDocument document;
				// Binary content written apart from the document (Writer.BinaryDataStream) is read
				// from its own part.
				Reader.BinaryDataStream = null;
				if (package.PartExists(PackUriHelper.CreatePartUri(new Uri(BinaryDataPartName, UriKind.Relative))))
				{
					var binaryData = new MemoryStream();
					using (var part = IO.Helper.GetPart(package, BinaryDataPartName))
					{
						part.CopyTo(binaryData);
					}
					Reader.BinaryDataStream = binaryData;
				}
				using (var part = IO.Helper.GetPart(package, DocumentPartName))
				{
					Reader.Read(part);
					document = Reader.Deserialize() as IDocument ?? throw new Reader.DeserializationException("The package holds no document.");
				}
				OnOpenEnd(package, document);
				return document;
			}
		}

		public void Save(IDocument document, Uri uri)
		{
			Write(document, uri);
			document.Uri = uri;
			document.IsChanged = false;
		}

		public void Backup(IDocument document, Uri uri) => Write(document, uri);

		void Write(IDocument document, Uri uri)
		{
			ValidationHelper.ValidateNonNullArgument(document, nameof(document));
			ValidationHelper.ValidateNonNullArgument(uri, nameof(uri));

			string path = uri.LocalPath;
			string temporaryPath = path + ".tmp";
			using (var package = Package.Open(temporaryPath, FileMode.Create, FileAccess.ReadWrite))
			{
				OnSaveStart(package, document);
				using (var content = new MemoryStream())
				{
					Writer.Write(document, content);
					content.Position = 0;
					IO.Helper.AddPart(package, DocumentPartName, "text/xml", content, Compression);
				}
				if (Writer.BinaryDataStream != null && Writer.BinaryDataStream.Length > 0)
				{
					Writer.BinaryDataStream.Position = 0;
					IO.Helper.AddPart(package, BinaryDataPartName, "application/octet-stream", Writer.BinaryDataStream, Compression);
				}
				OnSaveEnd(package, document);
			}
			File.Move(temporaryPath, path, true);
		}

		/// <summary>
		/// Called before the document is read; false refuses the package.
		/// </summary>
		protected virtual bool OnOpenStart(Package package) => true;

		protected virtual void OnOpenEnd(Package package, IDocument document)
		{
		}

		protected virtual void OnSaveStart(Package package, IDocument document)
		{
		}

		protected virtual void OnSaveEnd(Package package, IDocument document)
		{
		}
	}
}
