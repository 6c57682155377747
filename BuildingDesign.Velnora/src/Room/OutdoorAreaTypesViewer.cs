/*
 * Room type viewer for outdoor areas. Helper.OutdoorAreaTypes is read on first access and then
 * kept in a static field shared by every instance of this viewer.
 */
using System.Collections.Generic;
using BuildingDesign.Room;

namespace BuildingDesign.Velnora.Room
{
    public class OutdoorAreaTypesViewer : RoomTypesViewer
    {
        private static IEnumerable<RoomType> _allAreaTypes = null;

        protected override IEnumerable<RoomType> AllRoomTypes
        {
            get
            {
                if (_allAreaTypes == null)
                {
                    _allAreaTypes = Helper.OutdoorAreaTypes;
                }
                return _allAreaTypes;
            }
        }        
    }
}
