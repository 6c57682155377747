/*
 * Room type viewer limited to the interior room types read from Helper.InteriorRoomTypes.
 */
using System.Collections.Generic;
using BuildingDesign.Room;

namespace BuildingDesign.Velnora.Room
{
	public class InteriorRoomTypesViewer : RoomTypesViewer
	{
		protected override IEnumerable<RoomType> AllRoomTypes => Helper.InteriorRoomTypes;

		public InteriorRoomTypesViewer()
		{
		}
	}
}
