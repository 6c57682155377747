/*
 * Registers an array of plugins asynchronously, returning a Task to await.
 */
using BuildingDesign.Plugin;
using BuildingDesign.Viewers;
using System.Threading.Tasks;

namespace BuildingDesign.Services
{
    public interface IPluginRegistrationService
    {
        Task RegisterPlugins(IPlugin[] plugins);
    }
}
