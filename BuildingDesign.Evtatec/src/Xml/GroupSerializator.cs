using LorsaRa.Common.XML;

namespace BuildingDesign.Evtatec.Xml;

/// <summary>
/// Implements serialization logic for <see cref="Group"/> instances.
/// </summary>
public class GroupSerializator : ISerializator
{
    /// <summary>
    /// The <see cref="GroupSerializator"/> singleton instance.
    /// </summary>
    public static readonly GroupSerializator Instance = new GroupSerializator();

    /// <inheritdoc />
    public void Serialize(object item, ISerializationData data) { data.AddValueType((item as Group).Id, "Id"); }
}
