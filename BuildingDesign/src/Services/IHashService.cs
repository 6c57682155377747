/*
 * Hashes strings, with a variant without the application name suffix.
 */
namespace BuildingDesign.Services
{
    public interface IHashService
    {
        string Hash(string value);
        string HashStringWithoutApplicationNameSufix(string value);
    }
}
