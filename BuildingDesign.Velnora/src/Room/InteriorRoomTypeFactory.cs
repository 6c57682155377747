/*
 * Factory that shows an InteriorRoomTypesViewer in an auto-centred window sized to its content and
 * yields a RoomType. The first lambda returns the viewer's selection, and the second reports
 * whether anything is selected.
 */
using System.Windows;
using LorsaRa;
using LorsaRa.UI.WPF;
using BuildingDesign.Room;
using BuildingDesign.Velnora.Properties;

namespace BuildingDesign.Velnora.Room
{
    public class InteriorRoomTypeFactory : UIFactory<InteriorRoomTypesViewer, AutoCenterWindow, RoomType>
    {
        public InteriorRoomTypeFactory()
            : base("InteriorRoomTypeFactory", viewer => viewer.SelectedRoomType, viewer => viewer.SelectedRoomType != null, null)
        {
            WindowTitle = Resources.StandardInterior;
            WindowSizeToContent = SizeToContent.WidthAndHeight;
        }

        protected override InteriorRoomTypesViewer CreateContent()
        {
            var viewer = base.CreateContent();
            viewer.Margin = new Thickness(5);
            viewer.SelectedRoomType = OldValue;

            // The viewer is capped at 85% of the screen that holds the current window, for example
            // 1632 by 918 on a 1920 by 1080 screen.
            var bounds = LorsaRa.UI.WPF.Helper.GetScreenBounds(LorsaRa.UI.WPF.Helper.GetCurrentWindow());
            viewer.MaxWidth = bounds.Width * 0.85;
            viewer.MaxHeight = bounds.Height * 0.85;

            return viewer;
        }
    }
}
