using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// A data source that keeps its items as one document written by <see cref="Writer"/> and read
	/// by <see cref="Reader"/>. The items are read on the first use; what is stored or removed is
	/// written back when the source is flushed or disposed. Register activators and parsers with
	/// <c>Reader.Initializators</c> and serializators on <see cref="Writer"/> before the first use.
	/// </summary>
	public abstract class XMLDataSourceBase : DataSource, IDataSourceClosable, IDisposable
	{
		/// <summary>
		/// How the document is written. Reading finds the form from the content, so any form
		/// is read whatever the source was created with.
		/// </summary>
		public enum WriteFormat
		{
			/// <summary>Not given: written compressed.</summary>
			Unknown,
			/// <summary>Plain XML text.</summary>
			Xml,
			/// <summary>XML text, GZip compressed.</summary>
			Compressed,
			/// <summary>Binary XML (the .NET binary XML records), GZip compressed.</summary>
			Binary,
			/// <summary>The smallest form: binary XML, compressed.</summary>
			Optimal,
			/// <summary>Project files: XML text, compressed.</summary>
			AstraProj,
		}

		private List<object> _items;
		private bool _changed;
		private int _version;

		protected XMLDataSourceBase(WriteFormat format)
		{
			Format = format;
			Reader = new Reader();
			Writer = new Writer();
			// The items are written as one list; its activator comes first so that the
			// initializators added by the callers may still replace it.
			Reader.Initializators.Add(reader => reader.Activators.AddListActivator<object>());
		}

		public WriteFormat Format { get; set; }

		public Reader Reader { get; }

		public Writer Writer { get; }

		public override Version Version => new Version(_version, 0);

		public override IQueryable<T> Query<T>()
		{
			return Items.OfType<T>().ToArray().AsQueryable();
		}

		/// <summary>
		/// Adds the item, unless it is stored already.
		/// </summary>
		public void Store(object item)
		{
			var items = Items;
			if (!items.Any(i => ReferenceEquals(i, item)))
			{
				items.Add(item);
				_changed = true;
			}
		}

		public bool Remove(object item)
		{
			var index = Items.FindIndex(i => ReferenceEquals(i, item));
			if (index < 0)
			{
				return false;
			}
			_items.RemoveAt(index);
			_changed = true;
			return true;
		}

		public void RemoveAll()
		{
			_items = new List<object>();
			_changed = true;
		}

		/// <summary>
		/// Forgets the items read, so that the next use reads them again.
		/// </summary>
		public virtual void Close()
		{
			_items = null;
			_changed = false;
		}

		public void Dispose()
		{
			if (_changed)
			{
				Save();
			}
			Close();
		}

		/// <summary>
		/// The stream of the stored document, null when there is none.
		/// </summary>
		protected abstract Stream OpenRead();

		/// <summary>
		/// Takes the written document.
		/// </summary>
		protected abstract void Write(byte[] document);

		protected void Save()
		{
			Write(Serialize(Items, Format));
			_changed = false;
		}

		private List<object> Items
		{
			get
			{
				if (_items == null)
				{
					_items = Load();
				}
				return _items;
			}
		}

		private List<object> Load()
		{
			using (var stream = GetIsAvailable() ? OpenRead() : null)
			{
				if (stream == null || stream.Length == 0)
				{
					return new List<object>();
				}
				using (var xmlReader = CreateXmlReader(stream))
				{
					Reader.Read(xmlReader);
				}
				_version = Reader.Version;
				var content = Reader.Deserialize();
				if (content is IEnumerable<object> items)
				{
					return items.ToList();
				}
				return content == null ? new List<object>() : new List<object> { content };
			}
		}

		private byte[] Serialize(List<object> items, WriteFormat format)
		{
			var document = Writer.Serialize(items);
			using (var buffer = new MemoryStream())
			{
				if (format == WriteFormat.Xml)
				{
					using (var xmlWriter = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
					{
						document.WriteTo(xmlWriter);
					}
				}
				else
				{
					using (var zip = new GZipStream(buffer, CompressionLevel.Optimal, true))
					{
						if (format == WriteFormat.Binary || format == WriteFormat.Optimal)
						{
							using (var xmlWriter = XmlDictionaryWriter.CreateBinaryWriter(zip, null, null, false))
							{
								document.WriteTo(xmlWriter);
							}
						}
						else
						{
							using (var xmlWriter = XmlWriter.Create(zip, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
							{
								document.WriteTo(xmlWriter);
							}
						}
					}
				}
				return buffer.ToArray();
			}
		}

		/// <summary>
		/// GZip data starts with 1F 8B, XML text with '&lt;', white space or a byte order mark; what
		/// else there is is binary XML.
		/// </summary>
		private static XmlReader CreateXmlReader(Stream stream)
		{
			var data = new MemoryStream();
			stream.CopyTo(data);
			data.Position = 0;
			if (data.Length > 2 && data.GetBuffer()[0] == 0x1F && data.GetBuffer()[1] == 0x8B)
			{
				var unpacked = new MemoryStream();
				using (var zip = new GZipStream(data, CompressionMode.Decompress))
				{
					zip.CopyTo(unpacked);
				}
				unpacked.Position = 0;
				data = unpacked;
			}
			var first = data.Length > 0 ? data.GetBuffer()[0] : (byte)0;
			if (first == '<' || first == 0xEF || first == 0xFE || first == 0xFF || char.IsWhiteSpace((char)first))
			{
				return XmlReader.Create(data, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
			}
			return XmlDictionaryReader.CreateBinaryReader(data, XmlDictionaryReaderQuotas.Max);
		}
	}

	/// <summary>
	/// A data source stored in a file.
	/// </summary>
	public class XMLDataSource : XMLDataSourceBase
	{
		private string _fileName;

		public XMLDataSource(WriteFormat format, string fileName)
			: base(format)
		{
			_fileName = fileName;
		}

		public string FileName
		{
			get { return _fileName; }
			set
			{
				if (_fileName != value)
				{
					Close();
					SetValue(nameof(FileName), true, value, ref _fileName);
					OnPropertyChanged(nameof(IsAvailable));
				}
			}
		}

		public override string Name => Path.GetFileNameWithoutExtension(_fileName ?? string.Empty);

		protected override bool GetIsAvailable() => !string.IsNullOrEmpty(_fileName) && File.Exists(_fileName);

		protected override Stream OpenRead() => File.OpenRead(_fileName);

		protected override void Write(byte[] document)
		{
			if (string.IsNullOrEmpty(_fileName))
			{
				throw new InvalidOperationException("The data source has no file name.");
			}
			// Written beside the file first, so that a failed write leaves the old file whole.
			var temporary = _fileName + ".tmp";
			File.WriteAllBytes(temporary, document);
			File.Move(temporary, _fileName, true);
		}
	}

	/// <summary>
	/// A file data source written compressed unless told otherwise.
	/// </summary>
	public class CompressedXmlDataSource : XMLDataSource
	{
		public CompressedXmlDataSource()
			: this(WriteFormat.Compressed, null)
		{
		}

		public CompressedXmlDataSource(WriteFormat format, string fileName)
			: base(format, fileName)
		{
		}
	}

	/// <summary>
	/// A compressed data source held in memory: <see cref="Data"/> is read, <see cref="Flush"/>
	/// gives the written data.
	/// </summary>
	public class CompressedXmlBuffer : XMLDataSourceBase
	{
		private byte[] _data;

		public CompressedXmlBuffer(byte[] data)
			: base(WriteFormat.Compressed)
		{
			_data = data;
		}

		public byte[] Data
		{
			get { return _data; }
			set
			{
				Close();
				_data = value;
			}
		}

		public override string Name => nameof(CompressedXmlBuffer);

		/// <summary>
		/// Writes the items into <see cref="Data"/> and returns it.
		/// </summary>
		public byte[] Flush()
		{
			Save();
			return _data;
		}

		protected override bool GetIsAvailable() => _data != null;

		protected override Stream OpenRead() => new MemoryStream(_data, false);

		protected override void Write(byte[] document) => _data = document;
	}
}
