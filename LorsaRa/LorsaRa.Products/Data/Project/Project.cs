/*
 * Holds a project's name, description, memo, date, supplier and customer in fields, each set
 * through SetValue and listed by a descriptor in AvailableProperties. Serialize writes them after
 * the Item fields, and the Activator reads them back under the same names. After both cloning and
 * reading, RegisterSubChanges is called on the resulting object. It registers the five
 * reference-typed fields; the date, a value type, is left out.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Data.Project
{
	/// <summary>
	/// A project: the document of the applications, with its name, description, memo and date,
	/// its supplier (who made it) and its customer; what the application adds is held in dynamic
	/// properties or in derived classes.
	/// </summary>
	public class Project : Item
	{
		#region Static Variables
		public static readonly IProperty NameProperty = Property(nameof(Name));
		public static readonly IProperty DescriptionProperty = Property(nameof(Description));
		public static readonly IProperty MemoProperty = Property(nameof(Memo));
		public static readonly IProperty DateProperty = Property(nameof(Date));
		public static readonly IProperty SupplierProperty = Property(nameof(Supplier));
		public static readonly IProperty CustomerProperty = Property(nameof(Customer));

		/// <summary>
		/// The property name also serves as the resource key of its display name, so both stay in
		/// step.
		/// </summary>
		static IProperty Property(string name) => LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Project>(name, true, false, new ResourceValue<string>(name));
		#endregion

		#region Variables
		private IMultiCulture<string> _name;
		private IMultiCulture<string> _description;
		private IMultiCulture<string> _memo;
		private DateTime _date;
		private Subject _supplier;
		private Subject _customer;
		#endregion

		#region Properties
		public IMultiCulture<string> Name
		{
			get { return _name; }
			set { SetValue(nameof(Name), !Equals(_name, value), value, ref _name, true); }
		}

		public IMultiCulture<string> Description
		{
			get { return _description; }
			set { SetValue(nameof(Description), !Equals(_description, value), value, ref _description, true); }
		}

		public IMultiCulture<string> Memo
		{
			get { return _memo; }
			set { SetValue(nameof(Memo), !Equals(_memo, value), value, ref _memo, true); }
		}

		public DateTime Date
		{
			get { return _date; }
			// Unlike the other setters, the date passes no trailing true to SetValue.
			set { SetValue(nameof(Date), _date != value, value, ref _date); }
		}

		/// <summary>
		/// Who made the project.
		/// </summary>
		public Subject Supplier
		{
			get { return _supplier; }
			set { SetValue(nameof(Supplier), _supplier != value, value, ref _supplier, true); }
		}

		/// <summary>
		/// Whom the project is made for.
		/// </summary>
		public Subject Customer
		{
			get { return _customer; }
			set { SetValue(nameof(Customer), _customer != value, value, ref _customer, true); }
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(
			NameProperty, DescriptionProperty, MemoProperty, DateProperty, SupplierProperty, CustomerProperty);
		#endregion

		#region Methods
		public override string ToString() => _name.CurrentOrDefault() ?? base.ToString();

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_name, nameof(Name));
			data.AddReferenceType(_description, nameof(Description));
			data.AddReferenceType(_memo, nameof(Memo));
			// The date is a value type, so it is written with AddValueType, unlike the other
			// fields.
			data.AddValueType(_date, nameof(Date));
			data.AddReferenceType(_supplier, nameof(Supplier));
			data.AddReferenceType(_customer, nameof(Customer));
		}

		protected override object DoClone(object context)
		{
			// The base clones the Item part and the dynamic properties; the fields of this class
			// are replaced just below.
			var clone = (Project)base.DoClone(context);
			clone._name = _name.CloneOrDefault();
			clone._description = _description.CloneOrDefault();
			clone._memo = _memo.CloneOrDefault();
			clone._supplier = _supplier.CloneOrDefault();
			clone._customer = _customer.CloneOrDefault();
			// Registration comes after the fields are replaced, so it is given the clone's own
			// objects, not those left by base.DoClone.
			clone.RegisterSubChanges();
			return clone;
		}

		/// <summary>
		/// Only called once the fields have all been set at once; a registration made before that
		/// would be passed whatever the fields held then.
		/// </summary>
		void RegisterSubChanges()
		{
			RegisterSubChange(true, _name, nameof(Name));
			RegisterSubChange(true, _description, nameof(Description));
			RegisterSubChange(true, _memo, nameof(Memo));
			RegisterSubChange(true, _supplier, nameof(Supplier));
			RegisterSubChange(true, _customer, nameof(Customer));
		}
		#endregion

		/// <summary>
		/// Creates and fills projects when they are read.
		/// </summary>
		public new class Activator : Item.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Project();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var project = (Project)item;
				project._name = data.GetPropertyValue<IMultiCulture<string>>(nameof(Name));
				project._description = data.GetPropertyValue<IMultiCulture<string>>(nameof(Description));
				project._memo = data.GetPropertyValue<IMultiCulture<string>>(nameof(Memo));
				// A file without a date gives DateTime.MinValue.
				project._date = data.GetPropertyValue(nameof(Date), DateTime.MinValue);
				project._supplier = data.GetPropertyValue<Subject>(nameof(Supplier));
				project._customer = data.GetPropertyValue<Subject>(nameof(Customer));
				// New Project() leaves every field null, so registering before this point would
				// register nulls instead of the values read.
				project.RegisterSubChanges();
			}
		}
	}
}
