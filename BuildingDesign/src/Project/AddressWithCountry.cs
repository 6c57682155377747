/*
 * Extends an address with a country code and maps codes to localized country names. The code is
 * exposed as a property definition and serialized next to the inherited fields. The static
 * constructor fills a shared table once through AddCountry, and CountryCodeToCountryName reads
 * from it. Serialize writes the code under "CountryCode". The nested Activator creates an empty
 * instance, lets the base activator fill the inherited fields, and then reads the code back under
 * that same key.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Common;
    using LorsaRa.Common.Collections;
    using LorsaRa.Common.PropertyDefinitions;
    using LorsaRa.Common.XML;
    using LorsaRa.Data;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    
    public class AddressWithCountry : Address {
        
        /// <summary>
        /// Property definition for CountryCode. AvailableProperties appends it to the base list, so
        /// generic property code sees the country next to the inherited properties.
        /// </summary>
        public static readonly IProperty CountryCodeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<AddressWithCountry>("CountryCode", true, false, new ResourceValue<string>("Country"));
        
        private string _countryCode;
        
        /// <summary>
        /// Code-to-name table shared by all instances. Keys use the default case-sensitive string
        /// comparer, so "de" does not find the "DE" entry.
        /// </summary>
        private static Dictionary<string, MultiCulture<string>> _countryNames;
        
        public AddressWithCountry() {
        }
        
        public AddressWithCountry(IMultiCulture<string> street, IMultiCulture<string> city, string zipCode, string countryCode) : 
                base(street, city, zipCode) {
            this._countryCode = countryCode;
        }
        
        public string CountryCode {
            get {
                return this._countryCode;
            }
            set {
                // The change flag uses string value inequality, so assigning an equal code reports
                // no change.
                this.SetValue("CountryCode", (this._countryCode != value), value, ref this._countryCode, true);
            }
        }
        
        public override IEnumerable<IProperty> AvailableProperties {
            get {
                return LorsaRa.Common.Collections.Helper.Concat<IProperty>(base.AvailableProperties, new IProperty[] {
                            CountryCodeProperty});
            }
        }
        
        public override void Serialize(ISerializationData data) {
            base.Serialize(data);
            // This key must match the one read in Activator.FillProperties, or the code is lost
            // when the object is loaded again.
            data.Add(this._countryCode, "CountryCode", SerializationType.Value);
        }
        
        public static string CountryCodeToCountryName(string countryCode) {
            // Null is returned before the lookup because Dictionary.TryGetValue throws on a null
            // key.
            if ((countryCode == null)) {
                return countryCode;
            }
            MultiCulture<string> countryName;
            // A known code such as "AT" yields the entry's Current value. An unknown code such as
            // "US" skips this branch and is returned unchanged below.
            if (_countryNames.TryGetValue(countryCode, out countryName)) {
                return countryName?.Current;
            }
            return countryCode;
        }
        
        /// <summary>
        /// Runs once before any static member is first used, so the table is full before
        /// CountryCodeToCountryName can read it.
        /// </summary>
        static AddressWithCountry() {
            _countryNames = new Dictionary<string, MultiCulture<string>>();
            AddCountry("CY", "Cyprus", "Kypr", "Cyprus");
            AddCountry("MT", "Malta", "Malta", "Malta");
            AddCountry("EL", "Greece", "Řecko", "Grécko");
            AddCountry("PT", "Portugal", "Portugalsko", "Portugalsko");
            AddCountry("TR", "Turkey", "Turecko", "Turecko");
            AddCountry("ES", "Spain", "Španělsko", "Španielsko");
            AddCountry("IT", "Italy", "Itálie", "Taliansko");
            AddCountry("MK", "Republic of Northern Macedonia", "Republika Severní Makedonie", "Republika Severné Macedónsko");
            AddCountry("BG", "Bulgaria", "Bulharsko", "Bulharsko");
            AddCountry("RO", "Romania", "Rumunsko", "Rumunsko");
            AddCountry("HR", "Croatia", "Chorvatsko", "Chorvátsko");
            AddCountry("SL", "Slovenia", "Slovinsko", "Slovinsko");
            AddCountry("CH", "Switzerland", "Švýcarsko", "Švajčiarsko");
            AddCountry("HU", "Hungary", "Maďarsko", "Maďarsko");
            AddCountry("AT", "Austria", "Rakousko", "Rakúsko");
            AddCountry("SK", "Slovakia", "Slovensko", "Slovensko");
            AddCountry("FR", "France", "Francie", "Francúzsko");
            AddCountry("LU", "Luxembourg", "Lucembursko", "Luxembursko");
            AddCountry("CZ", "Czech Republic", "Česká republika", "Česká republika");
            AddCountry("BE", "Belgium", "Belgie", "Belgicko");
            AddCountry("UK", "United Kingdom", "Spojené království", "Spojené kráľovstvo");
            AddCountry("PL", "Poland", "Polsko", "Poľsko");
            AddCountry("NL", "Netherlands", "Nizozemsko", "Holandsko");
            AddCountry("DE", "Germany", "Německo", "Nemecko");
            AddCountry("IE", "Ireland", "Irsko", "Írsko");
            AddCountry("LT", "Lithuania", "Litva", "Litva");
            AddCountry("DK", "Denmark", "Dánsko", "Dánsko");
            AddCountry("LV", "Latvia", "Lotyšsko", "Lotyšsko");
            AddCountry("ET", "Estonia", "Estonsko", "Estónsko");
            AddCountry("SE", "Sweden", "Švédsko", "Švédsko");
            AddCountry("NO", "Norway", "Norsko", "Nórsko");
            AddCountry("FI", "Finland", "Finsko", "Fínsko");
            AddCountry("IS", "Iceland", "Island", "Island");
        }
        
        /// <summary>
        /// Writes through the indexer, so adding a code twice overwrites the earlier entry instead
        /// of throwing. The array alternates culture and text: invariant, then "cs" with the Czech
        /// name, then "sk" with the Slovak name.
        /// </summary>
        private static void AddCountry(string code, string invariant, string czech, string slovak) {
            _countryNames[code] = new MultiCulture<string>(new object[] {
                        CultureInfo.InvariantCulture,
                        invariant,
                        new CultureInfo("cs"),
                        czech,
                        new CultureInfo("sk"),
                        slovak});
        }
        
        /// <summary>
        /// FillProperties writes the code straight into the field, so the CountryCode setter and
        /// its SetValue call are bypassed. A missing key leaves the code null.
        /// </summary>
        public new class Activator : Address.Activator {
            
            public override object CreateObject(IDeserializationData data) {
                return new AddressWithCountry();
            }
            
            public override void FillProperties(IDeserializationData data, object item) {
                base.FillProperties(data, item);
                ((AddressWithCountry)(item))._countryCode = data.GetPropertyValue<string>("CountryCode", default(string));
            }
        }
    }
}
