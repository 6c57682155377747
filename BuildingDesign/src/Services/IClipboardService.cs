/*
 * Holds project ClipboardData and sets or gets plain text.
 */
namespace BuildingDesign.Services
{
    public interface IClipboardService
    {
        Project.ClipboardData Clipboard { get; set; }

        void SetText(string data);

        string GetText();
    }
}
