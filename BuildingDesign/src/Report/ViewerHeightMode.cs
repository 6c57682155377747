/*
 * Viewer height choices: half page, whole page or automatic.
 */
namespace BuildingDesign.Report
{
    public enum ViewerHeightMode
    {
        HalfPage,
        WholePage,
        Auto
    }
}
