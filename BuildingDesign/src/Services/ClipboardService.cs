/*
 * Wraps the WPF clipboard for text, and holds a separate ClipboardData value in the Clipboard
 * property.
 */
using BuildingDesign.Project;
using System.Windows;

namespace BuildingDesign.Services
{
    public class ClipboardService : IClipboardService
    {
        public ClipboardData Clipboard { get; set; }

        public void SetText(string data)
        {
            // Up to three attempts, 100 ms apart, since setting the clipboard can throw while it
            // is held elsewhere; a third failure is swallowed.
            for (int i = 0; i < 3; i++)
            {
                try 
                {
                    System.Windows.Clipboard.SetDataObject(data);
                }
                catch
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                break;
            }
        }

        public string GetText()
        {
            return System.Windows.Clipboard.GetText();
        }
    }
}
