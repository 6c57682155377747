/*
 * Saves a project document through XMLOpcDocumentFactory and opens it with a second factory,
 * checking the change flag and the project's fields. CreateFactory builds a factory that makes new
 * Document<Project> objects for the document type with extension .bdg. It also registers
 * serializers and reader activators, including one for Document<Project> keyed by its type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Data;
using LorsaRa.Data.Project;
using Xunit;

namespace BuildingDesign.Tests.Products
{
	public class ProjectDocumentTests
	{
		static XMLOpcDocumentFactory CreateFactory()
		{
			var factory = new XMLOpcDocumentFactory(() => new Document<Project>(new Project()), new DocumentType("Project", ".bdg"), null, null);
			LorsaRa.Common.Helper.AddXMLSerializators(factory.Writer);
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(factory.Writer);
			factory.Reader.Initializators.Add(reader =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
				LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				// The key is the type's name as text, so the reader can build documents found
				// under that name.
				reader.Activators[typeof(Document<Project>).ToString()] = new Document<Project>.Activator();
			});
			return factory;
		}

		[Fact]
		public void ProjectSavedToAFileOpensWithItsNameDateSupplierAndCustomer()
		{
			// The .bdg extension matches the factory's document type.
			var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".bdg");
			try
			{
				var factory = CreateFactory();
				var document = (Document<Project>)factory.CreateNew();
				var project = document.Data;
				project.Name = new MultiCulture<string>("Hall");
				project.Memo = new MultiCulture<string>("Daylight only");
				project.Date = new DateTime(2024, 5, 17);
				project.Supplier = new Company { Name = new MultiCulture<string>("Maker"), Email = new Email("maker@example.com") };
				project.Customer = project.Supplier;
				// Setting the data fields marks the document changed; Save clears the flag.
				Assert.True(document.IsChanged);

				factory.Save(document, new Uri(file));
				Assert.False(document.IsChanged);

				// A fresh factory opens the file, so the values can only come from the file and
				// not from the first factory.
				var opened = (Document<Project>)CreateFactory().Open(new Uri(file));
				Assert.Equal(new Uri(file), opened.Uri);
				Assert.False(opened.IsChanged);
				Assert.Equal("Hall", opened.Data.Name.Invariant);
				Assert.Equal("Daylight only", opened.Data.Memo.Invariant);
				Assert.Equal(new DateTime(2024, 5, 17), opened.Data.Date);
				var supplier = Assert.IsType<Company>(opened.Data.Supplier);
				Assert.Equal("maker@example.com", supplier.Email.ToString());
				// Supplier and customer were one object when saved and come back as one.
				Assert.Same(supplier, opened.Data.Customer);
				Assert.Equal(project.Id, opened.Data.Id);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
