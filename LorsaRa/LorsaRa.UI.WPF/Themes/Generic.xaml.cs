using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common.WelcomePage;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// The handlers of the views in Themes/Generic.xaml.
	/// </summary>
	public partial class GenericResourceDictionary : ResourceDictionary
	{
		/// <summary>
		/// A password box cannot be bound: the password typed goes to the sign-in.
		/// </summary>
		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = (PasswordBox)sender;
			if (passwordBox.DataContext is UserLoginViewModel viewModel)
			{
				viewModel.Password = passwordBox.Password;
			}
		}
	}
}
