namespace BuildingDesign.Report
{
    /// <summary>
    /// Which surfaces a report view shows.
    /// </summary>
    public enum SurfaceNodeViewModes
    {
        ViewAll,
        ViewGroup,
        Auto,
    }
}
