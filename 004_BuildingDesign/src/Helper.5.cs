using System.Windows.Controls;

namespace BuildingDesign
{
    public static partial class Helper
    {
    }
}
