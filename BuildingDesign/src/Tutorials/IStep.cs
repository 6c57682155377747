/*
 * A tutorial step applied to a Chapter that returns a bool.
 */
namespace BuildingDesign.Tutorials
{
    public interface IStep
    {
        bool DoTheStep(Chapter chapter);
    }
}
