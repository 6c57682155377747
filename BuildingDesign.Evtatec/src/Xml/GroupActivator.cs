using System;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace BuildingDesign.Evtatec.Xml;

/// <summary>
/// Activates instances of the <see cref="Group"/> class.
/// </summary>
public class GroupActivator : IObjectActivator
{
    /// <summary>
    /// The <see cref="GroupActivator"/> singleton instance.
    /// </summary>
    public static readonly GroupActivator Instance = new GroupActivator();

    /// <inheritdoc />
    public bool CanFillProperties { get { return false; } }

    /// <inheritdoc />
    public object CreateObject(IDeserializationData data)
    {
        // Only the id is stored, so the group is looked up again instead of being rebuilt from
        // XML.
        var id = data.GetPropertyValue<Guid>("Id");
        // Returns null when no group under the root group has this id; callers must allow for
        // that.
        return Helper.RootGroup.ThisAndAllChildren().FirstOrDefault(g => g.Id == id);
    }

    /// <inheritdoc />
    public void FillProperties(IDeserializationData data, object item) {}
}
