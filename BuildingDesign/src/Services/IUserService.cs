/*
 * Exposes a User, a settable user name, a data validity flag and asynchronous user name deletion.
 */
using System.Threading.Tasks;

namespace BuildingDesign.Services
{
    public interface IUserService
    {
        User User { get; }

        string UserName { get; set; }

        bool UserDataValid { get; }

        Task DeleteUserNameAsync(string userName);
    }
}
