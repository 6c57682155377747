/*
 * Factory that shows an OutdoorAreaTypesViewer in an auto-centred window sized to its content and
 * yields an AreaType. Both lambdas use a type test, so a selected RoomType that is not an AreaType
 * counts as no selection and gives null.
 */
using System.Windows;
using LorsaRa;
using LorsaRa.UI.WPF;
using BuildingDesign.Room;
using BuildingDesign.Velnora.Properties;

namespace BuildingDesign.Velnora.Room
{
    public class OutdoorAreaTypeFactory : UIFactory<OutdoorAreaTypesViewer, AutoCenterWindow, AreaType>
    {
        public OutdoorAreaTypeFactory()            
            : base("OutdoorAreaTypeFactory", viewer => viewer.SelectedRoomType as AreaType, viewer => viewer.SelectedRoomType is AreaType, null)
        {
            WindowTitle = Resources.StandardOutdoor;
            WindowSizeToContent = SizeToContent.WidthAndHeight;
        }

        protected override OutdoorAreaTypesViewer CreateContent()
        {
            var viewer = base.CreateContent();
            viewer.Margin = new Thickness(5);
            // Preselects OldValue, the previous value taken from the base factory.
            viewer.SelectedRoomType = OldValue;

            var bounds = LorsaRa.UI.WPF.Helper.GetScreenBounds(LorsaRa.UI.WPF.Helper.GetCurrentWindow());
            viewer.MaxWidth = bounds.Width * 0.85;
            viewer.MaxHeight = bounds.Height * 0.85;

            return viewer;
        }
    }
}
