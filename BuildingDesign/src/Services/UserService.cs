/*
 * Holds the current user's name and a user record whose nested address, email,
 * registration-number, phone and web site objects are created up front. It also asks the server to
 * delete a user name. UserDataValid depends only on the name being non-empty, not on the record.
 */
namespace BuildingDesign.Services
{
    using LorsaRa.Data;
    using LorsaRa.Common;

    using System;
    using System.Threading.Tasks;
    using Properties;

    /// <summary>
    /// Default implementation of the IUserService.
    /// </summary>
    public class UserService : IUserService
    {
        #region fields

        private User        _user;
        private String      _userName;

        #endregion fields

        #region construction

        /// <summary>
        /// Default constructor.
        /// </summary>
        public UserService()
        {
            // Every nested object is created here, so callers can set their fields at once without
            // null checks.
            this._user = new User
            {
                Address = new Address(),
                DeliveryAddress = new Address(),
                Email = new Email(),
                VATRegistrationNumber = new VATRegistrationNumber(),
                CompanyRegistrationNumber = new CompanyRegistrationNumber(),
                PhoneNumber = new PhoneNumber(),
                WebSite = new WebSite(),
            };
        }

        #endregion construction

        #region IUserService Members

        public User User { get { return this._user; } }

        public String UserName { get { return this._userName; } set { this._userName = value; } }

        public Boolean UserDataValid
        {
            get
            {
                return String.IsNullOrEmpty(this._userName) == false;
            }
        }

        public async Task DeleteUserNameAsync(String userName)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(userName, "userName");

            using (WebClientEx webClient = DeploymentManager.Instance.CreateWebClient()) {

                // The request uses the deployment's web credentials and the background task
                // scheduler. The client is disposed only after the awaited call ends, and
                // _userName is left unchanged.
                await LorsaRa.Common.Helper.ProcessAsync(webClient, LorsaRa.Common.ServerTools.Helper.DeleteUser, userName, DeploymentManager.WebCredentials, AppInitialization.Instance.BackgroundTaskScheduler, false);
            }
        }

        #endregion IUserService members
    }
}
