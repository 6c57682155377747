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
        /// <summary>
        /// The view is not zoomed to the surfaces: the whole content is shown.
        /// </summary>
        DontView,
    }
}
