/*
 * Models the parties of the product data. Subject is a bare named item, while Company adds an
 * address, a contact person and five text contacts; Person and Address are small editable records
 * that a Company holds. Each text contact is a StringContact subclass, compared by its kind and
 * its text, and the Company setters rely on that through the != operator. Serialization writes
 * each field under its property name. Deserialization goes through the nested activators, and
 * Company's activator re-registers the address and contact person once the fields are set; cloning
 * does the same after replacing each field.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// Someone who makes, sells or buys: a producer of products, the supplier or the customer of a
	/// project.
	/// </summary>
	public class Subject : ItemWithNameDescription
	{
		public Subject()
		{
		}

		public new class Activator : ItemWithNameDescription.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Subject();
		}
	}

	/// <summary>
	/// A company with its address and contacts.
	/// </summary>
	public class Company : Subject
	{
		public static readonly IProperty AddressProperty = Property(nameof(Address));
		public static readonly IProperty EmailProperty = Property(nameof(Email));
		public static readonly IProperty PhoneNumberProperty = Property(nameof(PhoneNumber));
		public static readonly IProperty WebSiteProperty = Property(nameof(WebSite));
		public static readonly IProperty ContactPersonProperty = Property(nameof(ContactPerson));
		public static readonly IProperty VATRegistrationNumberProperty = Property(nameof(VATRegistrationNumber));
		public static readonly IProperty CompanyRegistrationNumberProperty = Property(nameof(CompanyRegistrationNumber));

		private Address _address;
		private Email _email;
		private PhoneNumber _phoneNumber;
		private WebSite _webSite;
		private Person _contactPerson;
		private VATRegistrationNumber _vatRegistrationNumber;
		private CompanyRegistrationNumber _companyRegistrationNumber;

		/// <summary>
		/// Every Company property is built the same way, with the property name also serving as its
		/// resource key.
		/// </summary>
		static IProperty Property(string name) => LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Company>(name, true, false, new ResourceValue<string>(name));

		public Address Address
		{
			get { return _address; }
			set { SetValue(nameof(Address), _address != value, value, ref _address, true); }
		}

		public Email Email
		{
			get { return _email; }
			// The result of != is passed as the change flag. For the five StringContact kinds that
			// operator is the overloaded one, so a new contact with the same text as the old one
			// counts as no change.
			set { SetValue(nameof(Email), _email != value, value, ref _email, true); }
		}

		public PhoneNumber PhoneNumber
		{
			get { return _phoneNumber; }
			set { SetValue(nameof(PhoneNumber), _phoneNumber != value, value, ref _phoneNumber, true); }
		}

		public WebSite WebSite
		{
			get { return _webSite; }
			set { SetValue(nameof(WebSite), _webSite != value, value, ref _webSite, true); }
		}

		public Person ContactPerson
		{
			get { return _contactPerson; }
			set { SetValue(nameof(ContactPerson), _contactPerson != value, value, ref _contactPerson, true); }
		}

		public VATRegistrationNumber VATRegistrationNumber
		{
			get { return _vatRegistrationNumber; }
			set { SetValue(nameof(VATRegistrationNumber), _vatRegistrationNumber != value, value, ref _vatRegistrationNumber, true); }
		}

		public CompanyRegistrationNumber CompanyRegistrationNumber
		{
			get { return _companyRegistrationNumber; }
			set { SetValue(nameof(CompanyRegistrationNumber), _companyRegistrationNumber != value, value, ref _companyRegistrationNumber, true); }
		}

		/// <summary>
		/// The properties are listed in this order, not the order of the fields: address and
		/// contact person come first, then phone number before e-mail.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(
			AddressProperty, ContactPersonProperty, PhoneNumberProperty, EmailProperty, WebSiteProperty, VATRegistrationNumberProperty, CompanyRegistrationNumberProperty);

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_address, nameof(Address));
			data.AddReferenceType(_email, nameof(Email));
			data.AddReferenceType(_phoneNumber, nameof(PhoneNumber));
			data.AddReferenceType(_webSite, nameof(WebSite));
			data.AddReferenceType(_contactPerson, nameof(ContactPerson));
			data.AddReferenceType(_vatRegistrationNumber, nameof(VATRegistrationNumber));
			data.AddReferenceType(_companyRegistrationNumber, nameof(CompanyRegistrationNumber));
		}

		/// <summary>
		/// base.DoClone makes the copy. Each of the seven fields is then replaced by what
		/// CloneOrDefault returns for it, and RegisterSubChanges runs on the clone, so it takes the
		/// clone's own address and contact person.
		/// </summary>
		protected override object DoClone(object context)
		{
			var clone = (Company)base.DoClone(context);
			clone._address = _address.CloneOrDefault();
			clone._email = _email.CloneOrDefault();
			clone._phoneNumber = _phoneNumber.CloneOrDefault();
			clone._webSite = _webSite.CloneOrDefault();
			clone._contactPerson = _contactPerson.CloneOrDefault();
			clone._vatRegistrationNumber = _vatRegistrationNumber.CloneOrDefault();
			clone._companyRegistrationNumber = _companyRegistrationNumber.CloneOrDefault();
			clone.RegisterSubChanges();
			return clone;
		}

		/// <summary>
		/// Only the address and the contact person are registered, because they are the two
		/// NotifyPropertyChange types among the fields. The StringContacts have no settable
		/// properties. Both callers run this after every field is assigned, since it takes whatever
		/// objects the fields hold at that moment.
		/// </summary>
		private void RegisterSubChanges()
		{
			RegisterSubChange(true, _address, nameof(Address));
			RegisterSubChange(true, _contactPerson, nameof(ContactPerson));
		}

		public new class Activator : Subject.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Company();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var company = (Company)item;
				company._address = data.GetPropertyValue<Address>(nameof(Address));
				company._email = data.GetPropertyValue<Email>(nameof(Email));
				company._phoneNumber = data.GetPropertyValue<PhoneNumber>(nameof(PhoneNumber));
				company._webSite = data.GetPropertyValue<WebSite>(nameof(WebSite));
				company._contactPerson = data.GetPropertyValue<Person>(nameof(ContactPerson));
				company._vatRegistrationNumber = data.GetPropertyValue<VATRegistrationNumber>(nameof(VATRegistrationNumber));
				company._companyRegistrationNumber = data.GetPropertyValue<CompanyRegistrationNumber>(nameof(CompanyRegistrationNumber));
				company.RegisterSubChanges();
			}
		}
	}

	/// <summary>
	/// A person: the contact person of a company.
	/// </summary>
	public class Person : NotifyPropertyChange, ISerializable, IHaveAvailableProperties
	{
		public static readonly IProperty GivenNameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Person>(nameof(GivenName), true, false, new ResourceValue<string>("FirstName"));
		public static readonly IProperty FamilyNameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Person>(nameof(FamilyName), true, false, new ResourceValue<string>("LastName"));

		private string _givenName;
		private string _familyName;

		public string GivenName
		{
			get { return _givenName; }
			set { SetValue(nameof(GivenName), _givenName != value, value, ref _givenName); }
		}

		public string FamilyName
		{
			get { return _familyName; }
			set { SetValue(nameof(FamilyName), _familyName != value, value, ref _familyName); }
		}

		public IEnumerable<IProperty> AvailableProperties => new[] { GivenNameProperty, FamilyNameProperty };

		/// <summary>
		/// string.Join writes null parts as empty text, and Trim removes the leftover space. A
		/// family name with no given name gives just the family name, and no names at all give an
		/// empty string.
		/// </summary>
		public override string ToString() => string.Join(" ", new[] { _givenName, _familyName }).Trim();

		public void Serialize(ISerializationData data)
		{
			data.Add(_givenName, nameof(GivenName), SerializationType.Value);
			data.Add(_familyName, nameof(FamilyName), SerializationType.Value);
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public object CreateObject(IDeserializationData data) => new Person();

			public void FillProperties(IDeserializationData data, object item)
			{
				var person = (Person)item;
				person._givenName = data.GetPropertyValue<string>(nameof(GivenName));
				person._familyName = data.GetPropertyValue<string>(nameof(FamilyName));
			}
		}
	}

	/// <summary>
	/// A postal address.
	/// </summary>
	public class Address : NotifyPropertyChange, ISerializable, IHaveAvailableProperties
	{
		public static readonly IProperty StreetProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Address>(nameof(Street), true, false, new ResourceValue<string>(nameof(Street)));
		public static readonly IProperty CityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Address>(nameof(City), true, false, new ResourceValue<string>(nameof(City)));
		public static readonly IProperty ZipCodeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Address>(nameof(ZipCode), true, false, new ResourceValue<string>(nameof(ZipCode)));

		private IMultiCulture<string> _street;
		private IMultiCulture<string> _city;
		private string _zipCode;

		public Address()
		{
		}

		public Address(IMultiCulture<string> street, IMultiCulture<string> city, string zipCode)
		{
			_street = street;
			_city = city;
			_zipCode = zipCode;
		}

		public IMultiCulture<string> Street
		{
			get { return _street; }
			set { SetValue(nameof(Street), !Equals(_street, value), value, ref _street); }
		}

		public IMultiCulture<string> City
		{
			get { return _city; }
			set { SetValue(nameof(City), !Equals(_city, value), value, ref _city); }
		}

		public string ZipCode
		{
			get { return _zipCode; }
			set { SetValue(nameof(ZipCode), _zipCode != value, value, ref _zipCode); }
		}

		public virtual IEnumerable<IProperty> AvailableProperties => new[] { StreetProperty, CityProperty, ZipCodeProperty };

		/// <summary>
		/// Written in the order street, zip code, city, with the street and city taken in their
		/// current or default culture.
		/// </summary>
		public override string ToString() => LorsaRa.Common.Collections.Helper.Concat(_street.CurrentOrDefault(), _zipCode, _city.CurrentOrDefault());

		/// <summary>
		/// An address given as plain texts, written as the addresses are.
		/// </summary>
		public static string ToString(string city, string street, string zipCode) => LorsaRa.Common.Collections.Helper.Concat(street, zipCode, city);

		public virtual void Serialize(ISerializationData data)
		{
			data.AddReferenceType(_street, nameof(Street));
			data.AddReferenceType(_city, nameof(City));
			data.Add(_zipCode, nameof(ZipCode), SerializationType.Value);
		}

		/// <summary>
		/// The street and city are replaced by their CloneOrDefault results. The zip code is an
		/// immutable string and is kept as it is.
		/// </summary>
		protected override object DoClone(object context)
		{
			var clone = (Address)base.DoClone(context);
			clone._street = _street.CloneOrDefault();
			clone._city = _city.CloneOrDefault();
			return clone;
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public virtual object CreateObject(IDeserializationData data) => new Address();

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				var address = (Address)item;
				address._street = data.GetPropertyValue<IMultiCulture<string>>(nameof(Street));
				address._city = data.GetPropertyValue<IMultiCulture<string>>(nameof(City));
				address._zipCode = data.GetPropertyValue<string>(nameof(ZipCode));
			}
		}
	}

	/// <summary>
	/// A way to reach a company or a person, kept in the user's settings.
	/// </summary>
	public interface IContact
	{
	}

	/// <summary>
	/// A contact written as one text: an e-mail address, a phone number, a web site or a
	/// registration number. Two contacts of one kind with the same text are equal.
	/// </summary>
	public abstract class StringContact : IContact, ICloneable, ISerializable
	{
		/// <summary>
		/// Value is read-only and set only in the constructor. For that reason the activator below
		/// builds each contact from its text instead of filling one in afterwards.
		/// </summary>
		public static readonly IProperty ValueProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<StringContact>(nameof(Value), false, false, new ResourceValue<string>(nameof(Value)));

		protected StringContact(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public override string ToString() => Value ?? string.Empty;

		/// <summary>
		/// Contacts are equal only when they have the same runtime type and the same text. An Email
		/// and a WebSite with the same text differ, and two contacts of one kind with null text are
		/// equal.
		/// </summary>
		public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && ((StringContact)obj).Value == Value;

		/// <summary>
		/// Uses only the text, so equal contacts hash alike; contacts of different kinds with the
		/// same text merely share a hash.
		/// </summary>
		public override int GetHashCode() => Value?.GetHashCode() ?? 0;

		/// <summary>
		/// A shallow copy is enough, since the only state is the immutable string Value.
		/// </summary>
		public object Clone() => MemberwiseClone();

		public void Serialize(ISerializationData data)
		{
			data.Add(Value, nameof(Value), SerializationType.Value);
		}

		/// <summary>
		/// The static object.Equals handles nulls first: two nulls are equal and a single null is
		/// not. Otherwise the Equals override above decides.
		/// </summary>
		public static bool operator ==(StringContact a, StringContact b) => Equals(a, b);

		public static bool operator !=(StringContact a, StringContact b) => !Equals(a, b);

		/// <summary>
		/// Builds a contact of type <typeparamref name="T"/> from its text.
		/// </summary>
		public class Activator<T> : IObjectActivator
			where T : StringContact
		{
			private readonly Func<string, T> _create;

			public Activator(Func<string, T> create)
			{
				_create = create;
			}

			/// <summary>
			/// False, because CreateObject already returns the finished contact and FillProperties
			/// has nothing left to set.
			/// </summary>
			public bool CanFillProperties => false;

			/// <summary>
			/// The factory given to the constructor receives the stored text, which may be null.
			/// </summary>
			public object CreateObject(IDeserializationData data) => _create(data.GetPropertyValue<string>(nameof(Value)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	public class Email : StringContact
	{
		/// <summary>
		/// A contact with no text; ToString gives an empty string for it.
		/// </summary>
		public Email() : base(null) { }

		public Email(string value) : base(value) { }
	}

	public class PhoneNumber : StringContact
	{
		public PhoneNumber() : base(null) { }

		public PhoneNumber(string value) : base(value) { }
	}

	public class WebSite : StringContact
	{
		public WebSite() : base(null) { }

		public WebSite(string value) : base(value) { }
	}

	public class VATRegistrationNumber : StringContact
	{
		public VATRegistrationNumber() : base(null) { }

		public VATRegistrationNumber(string value) : base(value) { }
	}

	public class CompanyRegistrationNumber : StringContact
	{
		public CompanyRegistrationNumber() : base(null) { }

		public CompanyRegistrationNumber(string value) : base(value) { }
	}
}
