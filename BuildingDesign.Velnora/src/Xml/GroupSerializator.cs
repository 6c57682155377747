/*
 * Writes a Group: a general luminaire group is stored as its Id alone, which GroupActivator can
 * map back to a cached predefined instance, and any other group serializes itself in full.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace BuildingDesign.Velnora.Xml
{
    public class GroupSerializator : ISerializator
    {
        public static readonly GroupSerializator Instance = new();

        public void Serialize(object item, ISerializationData data)
        {
            Group group = (Group)item;
            if (group.Value(Helper.IsGeneralLuminaireGroupProperty))
                data.AddValueType(group.Id, nameof(Item.Id));
            else
                group.Serialize(data);
        }
    }
}
