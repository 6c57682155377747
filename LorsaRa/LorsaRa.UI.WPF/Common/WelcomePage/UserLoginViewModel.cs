// Stand-in for the sign-in of the user: the sign-in server is not rebuilt. The form takes a user
// name and a password and hands them to LorsaRa.Common.ServerTools.Helper.Login, which refuses
// every sign-in, so the user stays signed out and the paid plugins unregistered.
using System;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.ServerTools;

namespace LorsaRa.Common.WelcomePage
{
	/// <summary>
	/// The sign-in form of the user.
	/// </summary>
	public class UserLoginViewModel : SimpleViewModelBase<UserLoginResult>
	{
		string _userName;
		string _password;
		string _errorMessage;

		/// <param name="rememberUser">Whether the user is kept signed in after the program ends.</param>
		public UserLoginViewModel(bool rememberUser)
		{
			RememberUser = rememberUser;
		}

		public bool RememberUser { get; }

		public string UserName
		{
			get => _userName;
			set => SetValue(nameof(UserName), _userName != value, value, ref _userName);
		}

		public string Password
		{
			get => _password;
			set => SetValue(nameof(Password), _password != value, value, ref _password);
		}

		/// <summary>
		/// Why the last sign-in failed; null before the first.
		/// </summary>
		public string ErrorMessage
		{
			get => _errorMessage;
			private set => SetValue(nameof(ErrorMessage), _errorMessage != value, value, ref _errorMessage);
		}

		/// <summary>
		/// Raised after each sign-in with its result, null when it was refused.
		/// </summary>
		public event EventHandler<ValueEventArgs<UserLoginResult>> UserLoginProccessed;

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(OnLogin, OnCanLogin, "Login", LorsaRa.Common.Properties.Resources.Login);
		}

		bool OnCanLogin() => !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password);

		void OnLogin()
		{
			var result = ServerTools.Helper.Login(UserName, Password, null);
			Model = result;
			ErrorMessage = result == null ? "The sign-in was refused." : null;
			UserLoginProccessed?.Invoke(this, new ValueEventArgs<UserLoginResult>(result));
			if (result != null)
			{
				NavigateBack(true);
			}
		}
	}
}
