using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Room
{
    /// <summary>
    /// Provides definition for the entity room type that can be used to search for a particular
    /// room from the project
    /// </summary>
    public class RoomType : ISerializable, System.ICloneable, System.IEquatable<RoomType>
    {
        /// <summary>
        /// Defines id property of the room type
        /// </summary>
        public static readonly IProperty IdProperty;

        /// <summary>
        /// Defines name property of the room type
        /// </summary>
        public static readonly IProperty NameProperty;

        /// <summary>
        /// Defines description property of the room type
        /// </summary>
        public static readonly IProperty DescriptionProperty;

        /// <summary>
        /// Defines memo property of the room type
        /// </summary>
        public static readonly IProperty MemoProperty;

        /// <summary>
        /// Registers the four catalogue properties once per type. Each is read-only, placed in the
        /// general group and shown as a text column, so catalogue entries can be browsed but not
        /// edited through the property grid.
        /// </summary>
        static RoomType()
        {
            // The property name comes from nameof(Id), so renaming the C# property also renames
            // the registered property and the key it is looked up by.
            IProperty idProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<RoomType>(nameof(Id), new LorsaRa.Common.Collections.ResourceValue<string>("Id_Short"));
            IdProperty = idProperty;
            Metadata.Group[idProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
            Metadata.IsReadOnly[idProperty.Metadata] = true;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[idProperty.Metadata] = true;
            IProperty nameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<RoomType>(nameof(Name), new LorsaRa.Common.Collections.ResourceValue<string>("Name"));
            NameProperty = nameProperty;
            Metadata.Group[nameProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
            Metadata.IsReadOnly[nameProperty.Metadata] = true;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[nameProperty.Metadata] = true;
            IProperty descriptionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<RoomType>(nameof(Description), new LorsaRa.Common.Collections.ResourceValue<string>("Description"));
            DescriptionProperty = descriptionProperty;
            Metadata.Group[descriptionProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
            Metadata.IsReadOnly[descriptionProperty.Metadata] = true;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[descriptionProperty.Metadata] = true;
            // Only the description column gets a fixed width of 450, because it is the one
            // expected to hold long text.
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[descriptionProperty.Metadata] = new System.Windows.Controls.DataGridLength(450);
            IProperty memoProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<RoomType>(nameof(Memo), new LorsaRa.Common.Collections.ResourceValue<string>("Memo"));
            MemoProperty = memoProperty;
            Metadata.Group[memoProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
            Metadata.IsReadOnly[memoProperty.Metadata] = true;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[memoProperty.Metadata] = true;
        }

        /// <summary>
        /// Gets the id of the room type
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets the name of the room type
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the description of the room type
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets the memo of the room type
        /// </summary>
        public string Memo { get; set; }

        /// <summary>
        /// Returns available properties of the type
        /// </summary>
        public virtual IEnumerable<IProperty> AvailableProperties
        {
            // The order of the yields sets the order in which the properties are listed, with id
            // first and memo last.
            get
            {
                yield return IdProperty;
                yield return NameProperty;
                yield return DescriptionProperty;
                yield return MemoProperty;
            }
        }

        /// <summary>
        /// Fills provided <see cref="ISerializationData"/> with data from this instance that is used for serialization/XML serialization
        /// </summary>
        /// <param name="data">Instance of <see cref="ISerializationData"/> that should store xml serialized data from this instance</param>
        public virtual void Serialize(ISerializationData data)
        {
            // The names written here must match the names read back in Activator.FillProperties.
            // Renaming one side alone makes that value come back as whatever GetPropertyValue
            // returns for a missing entry.
            data.AddReferenceType(Id, nameof(Id));
            data.AddReferenceType(Name, nameof(Name));
            data.AddReferenceType(Description, nameof(Description));
            data.AddReferenceType(Memo, nameof(Memo));
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object
        /// </summary>
        /// <param name="other">The object to compare with the current object</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false</returns>
        public bool Equals(RoomType other)
        {
            // Two room types are equal when their ids match, whatever their name, description or
            // memo. A catalogue entry is identified by its id alone.
            if (other.IsNull())
                return false;
            return string.Equals(other.Id, Id);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object
        /// </summary>
        /// <param name="obj">The object to compare with the current object</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false</returns>
        public override bool Equals(object obj)
        {
            if (obj is RoomType roomType)
            {
                return Equals(roomType);
            }
            else
            {
                // For a non-RoomType argument this falls back to reference equality, which is
                // false for any object other than this instance.
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// Returns hash code for this instance
        /// </summary>
        /// <returns>Hash code for this instance</returns>
        public override int GetHashCode()
        {
            // This must stay consistent with Equals, which compares only Id. A null Id throws
            // here, so a room type needs an id before it is used as a dictionary or hash set key.
            return Id.GetHashCode();
        }

        /// <summary>
        /// Provides instance that returns the copy of this instance
        /// </summary>
        /// <returns>Copy  of this instance</returns>
        public object Clone()
        {
            // The copy is shallow, but every field is an immutable string, so changing a property
            // on the copy never affects the original.
            return MemberwiseClone();
        }

        /// <summary>
        /// Provides factory class that can create dynamic properties from <see cref="ISerializationData"/> instance
        /// </summary>
        public class Activator : IObjectActivator
        {
            /// <summary>
            /// Gets value indicating whether this object activator should be used for filling properties from <see cref="ISerializationData"/> instance
            /// directly
            /// </summary>
            /// <remarks>
            /// Room type object calculates its properties automatically. It creates objects instance and fill itself up with data from <paramref name="data"/> itself
            /// without using serialization mechanism
            /// </remarks>
            public bool CanFillProperties => true;

            /// <summary>
            /// Creates object instance
            /// </summary>
            /// <param name="data">Data that are deserialized and from which we should create object</param>
            /// <returns>Instance of object that is created</returns>
            public virtual object CreateObject(IDeserializationData data)
            {
                // An empty instance is returned here. Its fields are set afterwards by
                // FillProperties, because CanFillProperties is true.
                return new RoomType();
            }

            /// <summary>
            /// Fills provided item with data from provided deserialization data
            /// </summary>
            /// <param name="data">data that should be used for filling up properties</param>
            /// <param name="item">item whose properties should be filled up with data provided inside <paramref name="data"/> instance</param>
            public virtual void FillProperties(IDeserializationData data, object item)
            {
                // The "as" cast gives null for any item that is not a RoomType, and the next line
                // then throws. This activator only fills instances made by CreateObject.
                RoomType roomType = item as RoomType;
                roomType.Id = data.GetPropertyValue<string>(nameof(Id));
                roomType.Name = data.GetPropertyValue<string>(nameof(Name));
                roomType.Description = data.GetPropertyValue<string>(nameof(Description));
                roomType.Memo = data.GetPropertyValue<string>(nameof(Memo));
            }
        }
    }
}
