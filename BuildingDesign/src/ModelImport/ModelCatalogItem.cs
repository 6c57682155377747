using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Common;
using System;
using System.Collections.Generic;
using BuildingDesign;
using LorsaRa.Common.Properties;
using LorsaRa.Modelling;

namespace BuildingDesign.ModelImport
{
    /// <summary>
    /// Item in a model catalog.
    /// </summary>
    public class ModelCatalogItem : IHaveAvailableProperties, ISerializable
    {
        /// <summary>
        /// The name
        /// </summary>
        public static readonly IProperty NameProperty;

        static ModelCatalogItem()
        {
            NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ModelCatalogItem>("Name", false, false);
            LorsaRa.Common.Metadata.Name[NameProperty.Metadata] = LorsaRa.Common.Properties.Resources.Name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelCatalogItem"/> class.
        /// </summary>
        public ModelCatalogItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelCatalogItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="hash">The hash.</param>
        public ModelCatalogItem(IMultiCulture<string> name, string fileName, byte[] hash)
        {
            Name = name;
            FileName = fileName;
            // The array reference is stored as given, so later changes by the caller show through
            // Hash.
            Hash = hash;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public IMultiCulture<string> Name { get; set; }

        /// <summary>
        /// Gets or sets the filename of the model.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the hash of the file.
        /// </summary>
        /// <value>
        /// The hash.
        /// </value>
        public byte[] Hash { get; set; }

        /// <summary>
        /// Gets the available properties.
        /// </summary>
        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // Only Name is listed; FileName and Hash are serialized but not exposed as
                // available properties.
                yield return NameProperty;
            }
        }

        #region public structs

        /// <summary>
        /// Activator for the item.
        /// </summary>
        public class Activator : IObjectActivator
        {
            /// <summary>
            /// Gets a value indicating whether properties can be filled.
            /// </summary>
            public bool CanFillProperties
            {
                // Returning false means the item is built entirely in CreateObject, so
                // FillProperties is never needed.
                get { return false; }
            }

            /// <summary>
            /// Creates the item from the deserialization data.
            /// </summary>
            /// <param name="data">The data.</param>
            /// <returns>The created item.</returns>
            public object CreateObject(IDeserializationData data)
            {
                // Keys are read with the same nameof names that Serialize writes, so renaming
                // Name, FileName or Hash changes the stored key. Data saved under the old key
                // would then come back as null. Any value missing from the data also becomes null.
                return new ModelCatalogItem(
                    data.GetPropertyValue<IMultiCulture<string>>(nameof(Name), null),
                    data.GetPropertyValue<string>(nameof(FileName), null),
                    data.GetPropertyValue(nameof(Hash), (byte[])null));
            }

            /// <summary>
            /// Filling properties is not supported.
            /// </summary>
            /// <param name="data">The data.</param>
            /// <param name="item">The item.</param>
            public void FillProperties(IDeserializationData data, object item)
            {
                // The item is complete after CreateObject, so filling an existing instance is not
                // supported.
                throw new NotSupportedException();
            }
        }

        #endregion // public structs

        /// <summary>
        /// Serializes the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Serialize(ISerializationData data)
        {
            // Name is written as a serialized node because it is a multi-culture object rather
            // than a plain value. It is read back as IMultiCulture<string>.
            data.Add(Name, nameof(Name), SerializationType.SerializedNode);
            data.Add(FileName, nameof(FileName));
            data.Add(Hash, nameof(Hash));
        }
    }
}
