/*
 * View modes: AutoZoom, UseRatio, Auto and Values.
 */
namespace BuildingDesign.Report
{
    public enum ViewModes
    {
        AutoZoom,
        UseRatio,
        Auto,
        Values
    }
}
