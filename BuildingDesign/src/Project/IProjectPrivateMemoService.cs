/*
 * Loads and saves the private memo of a given Project.
 */
namespace BuildingDesign.Project
{
    public interface IProjectPrivateMemoService
    {
        void LoadPrivateMemo(Project project);
        void SavePrivateMemo(Project project);
    }
}
