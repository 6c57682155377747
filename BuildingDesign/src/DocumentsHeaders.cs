/*
 * Projects editor control whose static constructor sets its default style key to its own type, so
 * its own theme style applies.
 */
using System.Windows.Controls;

#nullable disable

namespace BuildingDesign
{
    public class DocumentsHeaders : LorsaRa.DesignCenter.ProjectsEditor
    {
        static DocumentsHeaders()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DocumentsHeaders), new System.Windows.FrameworkPropertyMetadata(typeof(DocumentsHeaders)));
        }
    }
}
