using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class TalratixComputationProgressViewModel : ComputationProgressViewModel
{
    public TalratixComputationProgressViewModel()
    {
        Header = "Talratix database import";
    }

    /// <summary>
    /// The progress closes when the import is done.
    /// </summary>
    protected override void OnComputationCompleted(object sender, System.EventArgs e)
    {
        base.OnComputationCompleted(sender, e);
        NavigateBack(true);
    }
}
