/*
 * Builds the group heading for summary items. The heading is the group's name, followed by " - "
 * and the room type description when the group's node is a Room whose RoomType description is not
 * empty. For example, "Office 1" with the description "Open office" gives "Office 1 - Open
 * office". An empty name with the same room type gives only "Open office". A null group gives
 * null.
 */
using System.Linq;
using System.Text;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.MVVM;
using System.Data;
using LorsaRa.Common.Collections;
using BuildingDesign.Project;
using BuildingDesign.Room;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Computations.Summary.Results
{
    public class SummaryItemGroupDescription : GroupDescription
    {
        public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
        {
            // An object that is not a summary Item, or one without a group, gives a null group
            // name.
            return ResolveGroupName((item as Item)?.Group);
        }
        public static string ResolveGroupName(ItemGroup group)
        {
            if (group == null)
            {
                return null;
            }
            System.Text.StringBuilder gn = new System.Text.StringBuilder();
            gn.Append(group.Name);          
            var room = group.Node as Room.Room;
            // Reads the room type property of the room; nodes that are not rooms give only the
            // name.
            // The room type is registered under its name by the plugin that brings room types.
            var roomTypeProperty = DynamicProperty.FromName("RoomType", typeof(Room.Room), false);
            // When no RoomType property is registered, or the node is not a room, roomType stays
            // null and only the name is used.
            RoomType roomType = roomTypeProperty == null ? null : room?.GetValue(roomTypeProperty, true) as RoomType;
            if (!string.IsNullOrEmpty(roomType?.Description))
            {
                // The separator is added only between two non-empty parts, so the heading never
                // starts with " - ".
                if (gn.Length > 0)
                {
                    gn.Append(" - ");
                }
                gn.Append(roomType.Description);
            }

            return gn.ToString();
        }       
    }
}
