using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class TalratixComputationProgressViewModel : ComputationProgressViewModel
{
    /// <summary>
    /// What the import is called, in its progress and in the command that starts it.
    /// </summary>
    public const string Title = "Talratix database import";

    public TalratixComputationProgressViewModel()
    {
        Header = Title;
    }
}
