/*
 * Fills the given dictionary with one activator per data type, keyed by the full type name from
 * ToString, so a reader can build each object from the type name it finds; the string contact
 * types share one generic activator, each with its own factory.
 */
using System.Collections.Generic;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// The XML activators of the data types.
	/// </summary>
	public static class Helper
	{
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			activators[typeof(Item).ToString()] = new Item.Activator();
			activators[typeof(ItemWithNameDescription).ToString()] = new ItemWithNameDescription.Activator();
			activators[typeof(Group).ToString()] = new Group.Activator();
			activators[typeof(Subject).ToString()] = new Subject.Activator();
			activators[typeof(Company).ToString()] = new Company.Activator();
			activators[typeof(Person).ToString()] = new Person.Activator();
			activators[typeof(Address).ToString()] = new Address.Activator();
			// Each factory wraps the string that was read in its own contact type, for example v
			// becomes new Email(v).
			activators[typeof(Email).ToString()] = new StringContact.Activator<Email>(v => new Email(v));
			activators[typeof(PhoneNumber).ToString()] = new StringContact.Activator<PhoneNumber>(v => new PhoneNumber(v));
			activators[typeof(WebSite).ToString()] = new StringContact.Activator<WebSite>(v => new WebSite(v));
			activators[typeof(VATRegistrationNumber).ToString()] = new StringContact.Activator<VATRegistrationNumber>(v => new VATRegistrationNumber(v));
			activators[typeof(CompanyRegistrationNumber).ToString()] = new StringContact.Activator<CompanyRegistrationNumber>(v => new CompanyRegistrationNumber(v));
			activators[typeof(ImageAppearance).ToString()] = new ImageAppearance.Activator();
			activators[typeof(Project.Project).ToString()] = new Project.Project.Activator();
			// Groups are also read as whole arrays, the form products keep them in.
			activators.AddArrayActivator<Group>();
		}
	}
}
