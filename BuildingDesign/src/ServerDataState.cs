/*
 * Int-backed server data states with explicit values, from Unknown 0 to CheckDisabled 5.
 */
namespace BuildingDesign
{
    public enum ServerDataState : int
    {
        Unknown = 0,
        Invalid = 1,
        Updating = 2,
        Valid = 3,
        UpdatesAvailable = 4,
        CheckDisabled = 5
    }
}
