/*
 * Billboarding modes with explicit values: none 0, constrained 1, toward camera 2.
 */
namespace BuildingDesign.Viewers
{
    public enum BillboardMode
    {
        NoBillboarding = 0,
        ConstainedBillboarding = 1,
        BillboardingToCamera = 2,
    }
}
