using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Documents
{
	/// <summary>
	/// A document: the data edited, where it is stored and whether it changed since.
	/// </summary>
	public interface IDocument : INotifyPropertyChanged
	{
		object Data { get; }

		/// <summary>
		/// The name shown for the document: its file name, or the name of its data while it is new.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Where the document is stored; null for a new document.
		/// </summary>
		Uri Uri { get; set; }

		bool IsChanged { get; set; }

		/// <summary>
		/// The factory that creates, opens and saves the document.
		/// </summary>
		IDocumentFactory Factory { get; set; }
	}

	/// <summary>
	/// Creates, opens and saves documents of one type.
	/// </summary>
	public interface IDocumentFactory
	{
		DocumentType DocumentType { get; }

		/// <summary>
		/// The types of the files that documents are imported from.
		/// </summary>
		IList<DocumentType> ImportTypes { get; }

		/// <summary>
		/// The types of the files that documents are exported to.
		/// </summary>
		IList<DocumentType> ExportTypes { get; }

		/// <summary>
		/// A new document; null when its creation was cancelled.
		/// </summary>
		IDocument CreateNew();

		/// <summary>
		/// The document stored at <paramref name="uri"/>; null when its opening was refused.
		/// </summary>
		IDocument Open(Uri uri);

		/// <summary>
		/// Stores <paramref name="document"/> at <paramref name="uri"/>, which it is then stored at.
		/// </summary>
		void Save(IDocument document, Uri uri);

		/// <summary>
		/// Stores a copy of <paramref name="document"/> at <paramref name="uri"/>, leaving where it is stored unchanged.
		/// </summary>
		void Backup(IDocument document, Uri uri);
	}

	/// <summary>
	/// A type of document files: its name and file extension, such as ".bdg".
	/// </summary>
	public class DocumentType
	{
		public DocumentType(string name, string extension)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(extension, nameof(extension));
			Name = name;
			Extension = extension;
		}

		public string Name { get; }

		public string Extension { get; }

		public override string ToString() => $"{Name} (*{Extension})";
	}

	/// <summary>
	/// A document of data of type T; it is changed when its data notifies a change.
	/// </summary>
	public class Document<T> : NotifyPropertyChange, IDocument, ISerializable
	{
		readonly T _data;
		Uri _uri;
		bool _isChanged;
		IDocumentFactory _factory;

		public Document(T data)
		{
			ValidationHelper.ValidateNonNullArgument(data, nameof(data));
			_data = data;
			RegisterSubChange(true, data, nameof(Data));
		}

		public T Data => _data;

		object IDocument.Data => _data;

		public Uri Uri
		{
			get => _uri;
			set
			{
				if (SetValue(nameof(Uri), _uri != value, value, ref _uri))
				{
					OnPropertyChanged(nameof(Name));
				}
			}
		}

		public bool IsChanged
		{
			get => _isChanged;
			set => SetValue(nameof(IsChanged), _isChanged != value, value, ref _isChanged);
		}

		public IDocumentFactory Factory
		{
			get => _factory;
			set => SetValue(nameof(Factory), _factory != value, value, ref _factory);
		}

		protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e is SubPropertyChangedEventArgs sub && sub.ParentPropertyName == nameof(Data))
			{
				IsChanged = true;
			}
			base.DoOnPropertyChanged(e);
		}

		public string Name => _uri != null ? System.IO.Path.GetFileNameWithoutExtension(_uri.LocalPath) : (_data as INameDescription)?.Name ?? _data.ToString();

		public override string ToString() => Name;

		public void Serialize(ISerializationData data)
		{
			data.Add(Data, nameof(Data));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new Document<T>(data.GetPropertyValue<T>(nameof(Data)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The open documents, the current one among them, the factories of the documents and the
	/// documents opened lately.
	/// </summary>
	public partial class Documents : NotifyChangeListWithCurrent<IDocument>
	{
		public Documents()
			: base(true)
		{
		}

		public bool IsEmpty => Count == 0;

		/// <summary>
		/// The number of documents kept in <see cref="Recent"/>.
		/// </summary>
		public int RecentMaxCount { get; set; } = 10;

		public NotifyChangeList<IDocumentFactory> Factories { get; } = new NotifyChangeList<IDocumentFactory>();

		/// <summary>
		/// Where the documents opened lately are stored, the last first.
		/// </summary>
		public NotifyChangeList<Uri> Recent { get; } = new NotifyChangeList<Uri>();

		/// <summary>
		/// Opens the documents stored at <paramref name="uris"/> by the factories of their file
		/// extensions; the last opened becomes the current one. A document opened read only keeps no
		/// place to be saved to.
		/// </summary>
		/// <exception cref="NotSupportedException">No factory opens files of such an extension.</exception>
		public void Open(bool readOnly, IEnumerable<Uri> uris)
		{
			ValidationHelper.ValidateNonNullArgument(uris, nameof(uris));
			foreach (var uri in uris)
			{
				string extension = System.IO.Path.GetExtension(uri.LocalPath);
				IDocumentFactory factory = null;
				foreach (var f in Factories)
				{
					if (string.Equals(f.DocumentType.Extension, extension, StringComparison.OrdinalIgnoreCase) ||
						System.Linq.Enumerable.Any(f.ImportTypes, t => string.Equals(t.Extension, extension, StringComparison.OrdinalIgnoreCase)))
					{
						factory = f;
						break;
					}
				}
				if (factory == null)
				{
					throw new NotSupportedException($"No document factory opens files of the type '{extension}'.");
				}

				var document = factory.Open(uri);
				if (document == null)
				{
					continue;
				}
				if (readOnly)
				{
					document.Uri = null;
				}
				Add(document);
				Current = document;
				AddRecent(uri);
			}
		}

		/// <summary>
		/// Puts <paramref name="uri"/> first in <see cref="Recent"/>, keeping at most <see cref="RecentMaxCount"/>.
		/// </summary>
		public void AddRecent(Uri uri)
		{
			Recent.Remove(uri);
			Recent.Insert(0, uri);
			while (Recent.Count > RecentMaxCount)
			{
				Recent.RemoveAt(Recent.Count - 1);
			}
		}
	}
}
