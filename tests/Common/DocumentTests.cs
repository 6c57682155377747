/*
 * Checks that a document saved to an OPC package file opens again with its data. The nested
 * factory creates an empty document, registers XML activators on its reader and serializators on
 * its writer, and has a flag that makes opening fail. The test edits and saves a document to a
 * temporary file. It then opens the file through a Documents collection and finally sets the flag,
 * expecting Open to give null.
 */
using System;
using System.IO;
using System.IO.Packaging;
using LorsaRa.Common;
using LorsaRa.Common.Documents;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class DocumentTests
	{
		/// <summary>
		/// Factory is the single factory the test uses to create, save and open the document. Its
		/// Refuse flag is read each time a package starts opening.
		/// </summary>
		class Factory : XMLOpcDocumentFactory
		{
			public Factory()
				: base(() => new Document<NameDescription>(new NameDescription("Hall")), new DocumentType("Test", ".tst"), null, null)
			{
				// The activators are added in an initializer, which receives the reader and so can
				// pass its Version to the helpers.
				Reader.Initializators.Add(reader =>
				{
					LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
					LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
					reader.Activators[typeof(Document<NameDescription>).ToString()] = new Document<NameDescription>.Activator();
					reader.Activators[typeof(NameDescription).ToString()] = new NameDescription.Activator();
				});
				LorsaRa.Common.Helper.AddXMLSerializators(Writer);
				LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(Writer);
			}

			public bool Refuse;

			/// <summary>
			/// Returning false here makes the last Open in the test give null instead of a
			/// document.
			/// </summary>
			protected override bool OnOpenStart(Package package) => !Refuse;
		}

		[Fact]
		public void SavedDocumentOpensWithItsDataAndIsOpenedThroughTheDocuments()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tst");
			try
			{
				var factory = new Factory();
				var document = (Document<NameDescription>)factory.CreateNew();
				document.Data.Name = "Office";
				// Writing Data.Name marks the document changed, and the save below is expected to
				// clear the flag.
				Assert.True(document.IsChanged);
				factory.Save(document, new Uri(path));
				Assert.False(document.IsChanged);

				var documents = new Documents();
				documents.Factories.Add(factory);
				documents.Open(false, new[] { new Uri(path) });

				var opened = (Document<NameDescription>)documents.Current;
				Assert.Equal("Office", opened.Data.Name);
				Assert.Same(factory, opened.Factory);
				// Opening through Documents is expected to put the path first in Recent.
				Assert.Equal(new Uri(path), documents.Recent[0]);

				factory.Refuse = true;
				Assert.Null(factory.Open(new Uri(path)));
			}
			finally
			{
				// The temporary file is deleted even when an assertion fails.
				File.Delete(path);
			}
		}
	}
}
