namespace BuildingDesign.CAD;

public abstract partial class CADInteropBase : ICADInterop
{
}
