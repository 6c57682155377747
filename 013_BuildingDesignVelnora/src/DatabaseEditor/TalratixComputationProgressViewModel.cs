using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class TalratixComputationProgressViewModel : ComputationProgressViewModel
{
    public TalratixComputationProgressViewModel()
    {
        Header = "Talratix database import";
    }
}
