using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorsaRa.Common.Documents
{
	public partial class Documents
	{
		/// <summary>
		/// The index of the current document; -1 when there is none.
		/// </summary>
		public int CurrentIndex => IndexOf(Current);

		/// <summary>
		/// Asked before a document is closed; false keeps it open. The user interface sets it, to
		/// ask whether the changes are to be saved first.
		/// </summary>
		public Func<IDocument, bool> CloseQuery { get; set; }

		/// <summary>
		/// Creates a new document by <paramref name="factory"/> (the first factory when null) and
		/// makes it current; null when its creation was cancelled.
		/// </summary>
		public IDocument New(IDocumentFactory factory = null)
		{
			factory ??= Factories.FirstOrDefault();
			if (factory == null)
			{
				return null;
			}
			var document = factory.CreateNew();
			if (document != null)
			{
				Add(document);
				Current = document;
			}
			return document;
		}

		/// <summary>
		/// Stores <paramref name="document"/> at <paramref name="uri"/> by its factory.
		/// </summary>
		public void Save(IDocument document, Uri uri)
		{
			ValidationHelper.ValidateNonNullArgument(document, nameof(document));
			ValidationHelper.ValidateNonNullArgument(uri, nameof(uri));
			var factory = document.Factory ?? FindFactory(uri) ?? throw new NotSupportedException($"No document factory saves {Path.GetExtension(uri.LocalPath)} files.");
			factory.Save(document, uri);
			AddRecent(uri);
		}

		/// <summary>
		/// Closes <paramref name="document"/> when <see cref="CloseQuery"/> lets it.
		/// </summary>
		public bool Close(IDocument document)
		{
			if (document == null || !Contains(document))
			{
				return true;
			}
			if (CloseQuery != null && !CloseQuery(document))
			{
				return false;
			}
			int index = IndexOf(document);
			bool wasCurrent = Equals(Current, document);
			Remove(document);
			if (wasCurrent)
			{
				Current = Count == 0 ? null : this[System.Math.Min(index, Count - 1)];
			}
			return true;
		}

		/// <summary>
		/// Closes all the documents; false when one of them stayed open.
		/// </summary>
		public bool CloseAll()
		{
			foreach (var document in this.ToArray())
			{
				if (!Close(document))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Closes all the documents but the current one; false when one of them stayed open.
		/// </summary>
		public bool CloseAllButCurrent()
		{
			foreach (var document in this.Where(d => !Equals(d, Current)).ToArray())
			{
				if (!Close(document))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The factory of the documents or imports with the file extension of <paramref name="uri"/>.
		/// </summary>
		IDocumentFactory FindFactory(Uri uri)
		{
			string extension = Path.GetExtension(uri.LocalPath);
			return Factories.FirstOrDefault(f => string.Equals(f.DocumentType.Extension, extension, StringComparison.OrdinalIgnoreCase))
				?? Factories.FirstOrDefault(f => f.ImportTypes.Any(t => string.Equals(t.Extension, extension, StringComparison.OrdinalIgnoreCase)));
		}
	}
}
