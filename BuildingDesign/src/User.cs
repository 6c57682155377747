/*
 * Extends Company with a delivery address and a flag that decides whether that address is shown.
 * The static constructor builds property descriptors for both and sets their display names,
 * read-only settings and IsEnabled values for three named contexts. AvailableProperties lists
 * DeliveryAddress only while the flag is set, and DoOnPropertyChanged raises an
 * available-properties notification whenever the flag changes. FillFromSettings loads company data
 * from ApplicationSettings into any Company and adds the delivery values when the target is a
 * User. The nested Activator creates an empty User for deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Collections;
using Metadata=LorsaRa.Common.Metadata;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using BuildingDesign.Properties;

namespace BuildingDesign
{
    public class User : Company
    {
        #region Static data members

        /// <summary>
        /// Descriptors built once in the static constructor and appended to AvailableProperties.
        /// </summary>
        public static readonly IProperty DeliveryAddressProperty;
        public static readonly IProperty UseDeliveryAddressProperty;
      
        #endregion

        #region Static constructor

        static User()
        {           
            DeliveryAddressProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<User>(nameof(DeliveryAddress));
            Metadata.Name[DeliveryAddressProperty.Metadata] = Resources.DeliveryAddress;
            // IsEnabled is set to false separately for each of the three context names, so another
            // context that should also disable these properties needs its own call here.
            Metadata.IsEnabled.SetValue(DeliveryAddressProperty.Metadata, false, null, "LoginDialog");
            Metadata.IsEnabled.SetValue(DeliveryAddressProperty.Metadata, false, null, "ProjectPropertiesControl");
            Metadata.IsEnabled.SetValue(DeliveryAddressProperty.Metadata, false, null, "NewProjectWizardPropertiesControl");

            UseDeliveryAddressProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<User>(nameof(UseDeliveryAddress));
            Metadata.Name[UseDeliveryAddressProperty.Metadata] = Resources.UseDeliveryAddress;
            // The same three read-only settings are applied to PrintProperty in UserSceneView.
            Metadata.IsReadOnly[UseDeliveryAddressProperty.Metadata] = false;
            Metadata.IsReadOnlyValue[UseDeliveryAddressProperty.Metadata] = true;
            Metadata.IsReadOnlyValueAccess[UseDeliveryAddressProperty.Metadata] = false;
            Metadata.IsEnabled.SetValue(UseDeliveryAddressProperty.Metadata, false, null, "LoginDialog");
            Metadata.IsEnabled.SetValue(UseDeliveryAddressProperty.Metadata, false, null, "ProjectPropertiesControl");
            Metadata.IsEnabled.SetValue(UseDeliveryAddressProperty.Metadata, false, null, "NewProjectWizardPropertiesControl");
        }

        #endregion

        #region Public properties

        public Address DeliveryAddress
        {
            get => _deliveryAddress;
            set { SetValue(nameof(DeliveryAddress), _deliveryAddress != value, value, ref _deliveryAddress); }
        }
        
        public bool UseDeliveryAddress
        {
            get => _useDeliveryAddress;
            set { SetValue(nameof(UseDeliveryAddress), !_useDeliveryAddress.Equals(value), value, ref _useDeliveryAddress); }
        }

        public override IEnumerable<IProperty> AvailableProperties
        {
            get 
            {
                // Example: with the flag false, a property list shows the Company properties plus
                // UseDeliveryAddressProperty; once it is true, DeliveryAddressProperty is appended
                // after it.
                if (UseDeliveryAddress)
                {
                    return base.AvailableProperties.Concat(UseDeliveryAddressProperty, DeliveryAddressProperty);
                }
                return base.AvailableProperties.Concat(UseDeliveryAddressProperty);                
            }
        }

        #endregion

        #region Factory methods

        public static User CreateFromSettings()
        {
            var user = new User();
            FillFromSettings(user);
            return user;
        }

        /// <summary>
        /// Takes Company rather than User so that plain company objects can be filled from the same
        /// settings; each value goes through CloneOrDefault, and Address gets a new Address as its
        /// explicit fallback.
        /// </summary>
        public static void FillFromSettings(Company company)
        {
            company.Name = ApplicationSettings.Instance.GetValue<IMultiCulture<string>>(Helper.NameProperty).CloneOrDefault();
            company.Address = ApplicationSettings.Instance.GetValue<Address>(Helper.AddressProperty).CloneOrDefault(new Address());
            company.Email = ApplicationSettings.Instance.GetValue<Email>(Helper.EmailProperty).CloneOrDefault();
            company.PhoneNumber = ApplicationSettings.Instance.GetValue<PhoneNumber>(Helper.PhoneNumberProperty).CloneOrDefault();
            company.WebSite = ApplicationSettings.Instance.GetValue<WebSite>(Helper.WebSiteProperty).CloneOrDefault();            
            company.VATRegistrationNumber = ApplicationSettings.Instance.GetValue<VATRegistrationNumber>(Helper.VATRegistrationNumberProperty).CloneOrDefault();
            company.CompanyRegistrationNumber = ApplicationSettings.Instance.GetValue<CompanyRegistrationNumber>(Helper.CompanyRegistrationNumberProperty).CloneOrDefault();
            // Only the given name of the contact person comes from settings; a new Person is built
            // on every call.
            company.ContactPerson = new Person() { GivenName = ApplicationSettings.Instance.GetValue<string>(Helper.ContactPersonProperty) };
            // The logo is stored through SetValue with LogoProperty and does not go through
            // CloneOrDefault.
            company.SetValue(Helper.LogoProperty, ApplicationSettings.Instance.GetValue<System.Windows.Media.ImageSource>(Helper.LogoProperty));

            // The delivery settings are read only when the target is a User, because Company has
            // no such properties.
            if (company is User)
            {
                (company as User).DeliveryAddress = ApplicationSettings.Instance.GetValue<Address>(Helper.DeliveryAddressProperty).CloneOrDefault();
                (company as User).UseDeliveryAddress = ApplicationSettings.Instance.GetValue<bool>(Helper.UseDeliveryAddressProperty);
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The set returned by AvailableProperties depends on UseDeliveryAddress, so a change of
        /// that flag must notify listeners that the list itself changed, after the base handling
        /// has run.
        /// </summary>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == nameof(UseDeliveryAddress))
            {
                NotifyAvailablePropertiesChanged();
            }
            
        }

        #endregion       
        private bool _useDeliveryAddress;
        private Address _deliveryAddress;

        #region Activator

        /// <summary>
        /// Only CreateObject is overridden, so any filling of properties during deserialization is
        /// inherited from Company.Activator.
        /// </summary>
        public class Activator : Company.Activator
        {
            #region Overrides

            public override object CreateObject(IDeserializationData data)
            {
                return new User();
            }

            #endregion
        }

        #endregion
    }
}
