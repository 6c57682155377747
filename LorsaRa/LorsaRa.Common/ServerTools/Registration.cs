// Stand-in for the licence, registration, sign-in and purchase server: it is not rebuilt. Every
// request is refused here, on this machine: no user role is recognized (the plugins stay
// unregistered), no sign-in is accepted, no licence is reset, no user is deleted and no price is
// offered (nothing can be bought). Free plugins still get their locally generated key from the caller.
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace LorsaRa.Common.ServerTools
{
	public enum RoleVerificationResult
	{
		Unknown,
		Recognized,
		NotRecognized,
		AllLicensesUsed,
		AllLicensesUsedLimitExceeded,
	}

	public enum LicenseResetResult
	{
		Successful,
		LimitExceeded,
	}

	/// <summary>
	/// The roles (plugins with their versions) a user asks to have verified.
	/// </summary>
	public class UserRoleData
	{
		public UserRoleData(string userName, string[] roles, string[] certificationKeys, string applicationName, string language)
		{
			UserName = userName;
			Roles = roles ?? new string[0];
			CertificationKeys = certificationKeys;
			ApplicationName = applicationName;
			Language = language;
		}

		public string UserName { get; }

		public string[] Roles { get; }

		public string[] CertificationKeys { get; }

		public string ApplicationName { get; }

		public string Language { get; }
	}

	public class RoleVerificationResultData
	{
		public RoleVerificationResultData(RoleVerificationResult result, string serialId)
		{
			Result = result;
			SerialId = serialId;
		}

		public RoleVerificationResult Result { get; }

		/// <summary>
		/// The certification key of a recognized role; null otherwise.
		/// </summary>
		public string SerialId { get; }
	}

	public class LicenseResetData
	{
		public LicenseResetData(LicenseResetResult result)
		{
			Result = result;
		}

		public LicenseResetResult Result { get; }
	}

	/// <summary>
	/// A discount on a price: an amount of the currency, or a fraction of the price.
	/// </summary>
	public class Discount
	{
		public Discount(string description, double amount, bool isPercentageDiscount)
		{
			Description = description;
			Amount = amount;
			IsPercentageDiscount = isPercentageDiscount;
		}

		public string Description { get; }

		/// <summary>
		/// The amount of the currency, or with <see cref="IsPercentageDiscount"/> the fraction of the price (0.1 for 10 %).
		/// </summary>
		public double Amount { get; }

		public bool IsPercentageDiscount { get; }
	}

	/// <summary>
	/// The price of licences of a role: the price before and after the discounts.
	/// </summary>
	public class RolePrice
	{
		public RolePrice(double originalPrice, Discount[] discounts, double roundedFinalPrice, string currency)
		{
			OriginalPrice = originalPrice;
			Discounts = discounts ?? new Discount[0];
			RoundedFinalPrice = roundedFinalPrice;
			Currency = currency;
		}

		public double OriginalPrice { get; }

		public Discount[] Discounts { get; }

		public double RoundedFinalPrice { get; }

		public string Currency { get; }
	}

	public static partial class Helper
	{
		/// <summary>
		/// Verifies the roles of the user: one result for each role, in their order. None is recognized.
		/// </summary>
		public static Task<RoleVerificationResultData[]> CheckUserRole(UserRoleData roleData, IWebProxy proxy)
		{
			ValidationHelper.ValidateNonNullArgument(roleData, nameof(roleData));
			return Task.FromResult(roleData.Roles.Select(r => new RoleVerificationResultData(RoleVerificationResult.NotRecognized, null)).ToArray());
		}

		/// <summary>
		/// Asks to free the licences of the roles <paramref name="roles"/>; no licence is reset, so no
		/// result is given.
		/// </summary>
		public static LicenseResetData[] ResetLicenses(WebClientEx webClient, string userName, string roles)
		{
			return new LicenseResetData[0];
		}

		/// <summary>
		/// Asks to delete the user; nothing is deleted.
		/// </summary>
		/// <returns>Whether the user was deleted.</returns>
		public static bool DeleteUser(WebClientEx webClient, string userName, string credentials)
		{
			return false;
		}

		/// <summary>
		/// Signs the user in; no sign-in is accepted, so there is no result.
		/// </summary>
		public static UserLoginResult Login(string userName, string password, IWebProxy proxy)
		{
			return null;
		}

		/// <summary>
		/// The price of <paramref name="count"/> licences of the role; null, as no price is offered.
		/// </summary>
		public static RolePrice GetRolePrice(string userName, string roleName, string currency, int count, IWebProxy proxy)
		{
			return null;
		}
	}
}

namespace LorsaRa.Common.ServerTools
{
	/// <summary>
	/// What the registration of a new user ended with: the user name, or the error that refused it.
	/// </summary>
	public class UserRegistrationResult
	{
		public UserRegistrationResult(string userName, string errorMessage)
		{
			UserName = userName;
			ErrorMessage = errorMessage;
		}

		public string UserName { get; }

		public string ErrorMessage { get; }
	}

	/// <summary>
	/// What the sign-in server tells of the user who signed in.
	/// </summary>
	public class UserLoginResult
	{
		public string UserName { get; set; }

		public string Name { get; set; }

		public string Street { get; set; }

		public string City { get; set; }

		public string ZipCode { get; set; }

		public string PhoneNumber { get; set; }

		public string Email { get; set; }

		public string VATRegistrationNumber { get; set; }

		public string CompanyRegistrationNumber { get; set; }
	}
}
