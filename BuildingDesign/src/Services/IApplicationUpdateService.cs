/*
 * Asynchronously checks for updates for an integer version, yielding UpdateData.
 */
using System.Threading.Tasks;

namespace BuildingDesign.Services
{
    public interface IApplicationUpdateService
    {
        Task<UpdateData> CheckForUpdates(int buildingDesignVersion);
    }
}
