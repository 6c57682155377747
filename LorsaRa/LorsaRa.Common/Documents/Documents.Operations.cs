using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorsaRa.Common.Documents
{
	public partial class Documents
	{
		int _recentMaxCount = 10;

		/// <summary>
		/// The index of the current document; -1 when there is none.
		/// </summary>
		public int CurrentIndex => IndexOf(Current);

		/// <summary>
		/// How many documents <see cref="Recent"/> keeps.
		/// </summary>
		public int RecentMaxCount
		{
			get => _recentMaxCount;
			set
			{
				if (SetValue(nameof(RecentMaxCount), _recentMaxCount != value, value, ref _recentMaxCount))
				{
					TrimRecent();
				}
			}
		}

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
		/// Opens the documents stored at <paramref name="uris"/>, each by the factory of its file
		/// extension; a document already open is made current again. With <paramref name="readOnly"/>
		/// the documents are opened as copies, not to be saved back where they were read from.
		/// </summary>
		/// <returns>The documents opened.</returns>
		public IList<IDocument> Open(bool readOnly, IEnumerable<Uri> uris)
		{
			var opened = new List<IDocument>();
			if (uris == null)
			{
				return opened;
			}
			foreach (var uri in uris)
			{
				var document = this.FirstOrDefault(d => d.Uri != null && d.Uri.Equals(uri));
				if (document == null)
				{
					var factory = FindFactory(uri);
					if (factory == null)
					{
						throw new NotSupportedException($"No document factory opens {Path.GetExtension(uri.LocalPath)} files.");
					}
					document = factory.Open(uri);
					if (document == null)
					{
						continue;
					}
					if (readOnly)
					{
						document.Uri = null;
					}
					Add(document);
					AddRecent(uri);
				}
				opened.Add(document);
				Current = document;
			}
			return opened;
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
		/// Puts <paramref name="uri"/> first among the documents opened lately.
		/// </summary>
		public void AddRecent(Uri uri)
		{
			if (uri == null)
			{
				return;
			}
			Recent.Remove(uri);
			Recent.Insert(0, uri);
			TrimRecent();
		}

		void TrimRecent()
		{
			while (Recent.Count > System.Math.Max(0, _recentMaxCount))
			{
				Recent.RemoveAt(Recent.Count - 1);
			}
		}

		/// <summary>
		/// The factory of the documents or imports with the file extension of <paramref name="uri"/>.
		/// </summary>
		public IDocumentFactory FindFactory(Uri uri)
		{
			string extension = Path.GetExtension(uri.LocalPath);
			return Factories.FirstOrDefault(f => string.Equals(f.DocumentType.Extension, extension, StringComparison.OrdinalIgnoreCase))
				?? Factories.FirstOrDefault(f => f.ImportTypes.Any(t => string.Equals(t.Extension, extension, StringComparison.OrdinalIgnoreCase)));
		}
	}
}
