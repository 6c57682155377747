/*
 * Stores items in a CompressedXmlDataSource file and in a CompressedXmlBuffer, then reads them
 * back by type. Open prepares a source with writer serializers and a reader initializator that
 * registers activators for each reader version. Each test writes in one session, disposes it, and
 * reads in a fresh one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using Xunit;

namespace BuildingDesign.Tests.Products
{
	public class DataSourceTests
	{
		/// <summary>
		/// The writer is set up once here. The reader's setup goes into Initializators so it runs
		/// for each reader with that reader's Version.
		/// </summary>
		static CompressedXmlDataSource Open(XMLDataSourceBase.WriteFormat format, string file)
		{
			var source = new CompressedXmlDataSource(format, file);
			source.Writer.AddDictionarySerializator<string, object>();
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(source.Writer);
			source.Reader.Initializators.Add(reader =>
			{
				reader.Activators.AddDictionaryActivator<string, object>();
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
			});
			return source;
		}

		[Theory]
		[InlineData(XMLDataSourceBase.WriteFormat.Xml)]
		[InlineData(XMLDataSourceBase.WriteFormat.Compressed)]
		[InlineData(XMLDataSourceBase.WriteFormat.Binary)]
		public void StoredItemsComeBackFromTheFileWhateverItsForm(XMLDataSourceBase.WriteFormat format)
		{
			// A random name in the temp folder; the finally block deletes the file even when an
			// assertion fails.
			var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				using (var source = Open(format, file))
				{
					source.Store(new Dictionary<string, object> { ["Name"] = "Hall", ["Height"] = 3.5 });
					source.Store("second");
				}
				// Opening with Unknown leaves the format to be found from the file, which must
				// work for each of the three written forms.
				using (var source = Open(XMLDataSourceBase.WriteFormat.Unknown, file))
				{
					// Query<T> returns only the stored items of type T, so the dictionary and the
					// string come back through separate queries.
					var item = source.Query<Dictionary<string, object>>().Single();
					Assert.Equal("Hall", item["Name"]);
					Assert.Equal(3.5, item["Height"]);
					Assert.Equal(new[] { "second" }, source.Query<string>().ToArray());
					// What was stored before is replaced, not added to.
					source.RemoveAll();
					source.Store("only");
				}
				using (var source = Open(XMLDataSourceBase.WriteFormat.Unknown, file))
				{
					// Query<object> returns every item; only "only" is left, so the second
					// session's RemoveAll reached the file.
					Assert.Equal(new object[] { "only" }, source.Query<object>().ToArray());
				}
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void BufferGivesItsDataToANewBuffer()
		{
			byte[] data;
			using (var buffer = new CompressedXmlBuffer(null))
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(buffer.Writer);
				buffer.Store(42);
				// Flush hands back the buffer's stored data as bytes before the buffer is
				// disposed.
				data = buffer.Flush();
			}
			using (var buffer = new CompressedXmlBuffer(null))
			{
				buffer.Reader.Initializators.Add(reader => LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers));
				// A new buffer starts empty; assigning Data loads the bytes taken from the first
				// buffer.
				Assert.Empty(buffer.Query<int>());
				buffer.Data = data;
				Assert.Equal(new[] { 42 }, buffer.Query<int>().ToArray());
			}
		}
	}
}
