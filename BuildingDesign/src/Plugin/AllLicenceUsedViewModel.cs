/*
 * View model for a dialog shown when every licence of a plugin is used up. It offers a command
 * that emails a licence-reset request built from the current user's details, and a close command.
 * The request handler builds the message, starts an asynchronous SMTP send and navigates back
 * without waiting. OnEmailSendCompleted later disposes the message, which travels as the send's
 * user state, and then the client. If starting the send throws, the handler disposes both itself
 * and reports the exception.
 */
namespace BuildingDesign.Plugin
{
	using LorsaRa.Common.MVVM;
	using BuildingDesign.Services;
	using BuildingDesign.Properties;
	using System;
	using System.ComponentModel;
	using System.Net.Mail;
	using System.Security.Principal;
	using System.Text;

	/// <summary>
	/// Defines view model for <see cref="AllLicencesUsedView"/>
	/// </summary>
	public class AllLicenceUsedViewModel : WindowViewModelBase<string>
	{
		/// <summary>
		/// Plugin name
		/// </summary>
		private string _pluginName;

		/// <summary>
		/// User service implementation
		/// </summary>
		private IUserService _userService;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="userService">User service implementation</param>
		/// <param name="pluginName">Defines plugin name</param>
		/// <param name="title">Defines dialog title</param>
		public AllLicenceUsedViewModel(IUserService userService, string pluginName, string title)
			: base(Resources.AllLicensesUsed)
		{
			// The window title comes from the caller, while the base receives a fixed resource
			// string.
			WindowTitle = title;
			this._pluginName = pluginName;
			this._userService = userService;
		}

		/// <summary>
		/// Defines plugin name
		/// </summary>
		public string PluginName
		{
			get
			{
				return this._pluginName;
			}

			set
			{
				// SetValue is given the inequality check as its change flag, together with the new
				// value and the backing field.
				SetValue(nameof(PluginName),  this._pluginName != value, value, ref this._pluginName);
			}
		}

		/// <inheritdoc/>
		protected override void InitCommands()
		{
			// Command RequestLicenseReset
			Commands.Add<object>(this.OnRequestLicenceReset, null, "RequestLicensesReset", Resources.RequestLicensesReset);

			// Close command
			Helper.AddCloseCommand(Commands, this.OnClose);
		}

		/// <summary>
		/// Request license reset
		/// </summary>
		/// <param name="parameter">Parameter</param>
		private void OnRequestLicenceReset(object parameter)
		{
			var usr = this._userService.User;
			// Without a user or a plugin name the command returns at once, so NavigateBack below
			// is skipped and the dialog stays open.
			if (usr == null || string.IsNullOrEmpty(PluginName))
			{
				return;
			}

			var instance = ((LorsaRa.Common.AppInitialization)LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance).CreateSmtpClient();
			// This subscription is what disposes the client and the message once an asynchronous
			// send finishes, and the handler unsubscribes itself.
			instance.SendCompleted += this.OnEmailSendCompleted;

			var subject = $"Reset licencí - {this.PluginName}";
			StringBuilder sb2 = new StringBuilder();
			sb2.AppendLine("Dobrý den,");
			sb2.AppendLine($"prosím o reset použitých registrací modulu {this.PluginName}.");

			sb2.AppendLine();

			// Each line pairs a localized label with one user field, and a null field interpolates
			// as empty text.
			sb2.AppendLine($"{LorsaRa.Common.Properties.Resources.Name} : {usr.Name}");
			sb2.AppendLine($"{LorsaRa.Data.Properties.Resources.Address} : {usr.Address}");
			sb2.AppendLine($"{LorsaRa.Data.Properties.Resources.PhoneNumber} : {usr.PhoneNumber}");
			sb2.AppendLine($"{LorsaRa.Data.Properties.Resources.Email} : {usr.Email}");
			sb2.AppendLine($"{LorsaRa.Data.Properties.Resources.CompanyRegistrationNumber} : {usr.CompanyRegistrationNumber}");
			sb2.AppendLine($"{LorsaRa.Data.Properties.Resources.VATRegistrationNumber} : {usr.VATRegistrationNumber}");
			sb2.AppendLine();
			// Append rather than AppendLine, so the body ends without a trailing line break.
			sb2.Append($"{Resources.UserName} : {this._userService.UserName}");

			var body = sb2.ToString();

			var sendPerson = "code@vendor.example";
			var receivePerson = "registrace@vendor.example";
			MailMessage mail = new MailMessage(sendPerson, receivePerson, subject, body);

			try
			{
				// The message doubles as the user state so that the completion handler can reach
				// it and dispose it.
				instance.SendAsync(mail, mail);
			}
			catch(Exception ex)
			{
				// When SendAsync throws synchronously, the client and message are disposed here
				// instead of in the completion handler.
				instance.Dispose();
				mail.Dispose();

				LorsaRa.Common.AppInitialization.Instance.IssueReporter.AddToLogAndSendReportAsync(ex);
			}

			// Runs whether or not the send started, so the dialog closes before the email is
			// delivered.
			NavigateBack();
		}

		private void OnEmailSendCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// UserState carries the MailMessage passed to SendAsync.
			if (e.UserState is MailMessage mail)
			{
				mail.Dispose();
			}

			((SmtpClient)sender).SendCompleted -= this.OnEmailSendCompleted;
			((SmtpClient)sender).Dispose();
		}

		/// <summary>
		/// Close command
		/// </summary>
		private void OnClose()
		{
			NavigateBack();
		}
	}
}
