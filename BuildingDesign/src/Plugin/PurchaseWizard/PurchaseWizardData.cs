/*
 * Models a wizard for buying one plugin at a given role price. The constructor stores the plugin
 * and price, then adds a purchase page that builds the price breakdown and collects the company's
 * invoice details. The Purchase command is enabled only while the required fields hold values. It
 * switches to a sending page, which builds the order email from those fields and the price and
 * sends it over SMTP, either blocking or asynchronously with retries. When the sending page's
 * State turns Succeded the plugins are told they were purchased, and Result reports whether that
 * happened.
 */
using LorsaRa.Data;
using LorsaRa.Common.MVVM;
using BuildingDesign.Services;
using System.Text;
using LorsaRa.Common;
using System;
using System.ComponentModel;
using System.Net.Mail;
using LorsaRa.Common.Collections;
using System.Windows.Input;
using BuildingDesign.Properties;
using LorsaRa.Common.Colors;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;
using System.Collections.Generic;
using LorsaRa.Common.WPF;
using LorsaRa.Common.ServerTools;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Plugin.PurchaseWizard
{
    /// <summary>
    /// Holds the plugin and price arrays, the recipient address for the order email and the wizard
    /// pages. The sub-page classes read all of these through ParentData.
    /// </summary>
    public class PurchaseWizardData : SimpleWizardDataBase
    {
        //--------------------------------------------------
        #region Sub-Classes

        public class PurchasePageData : SimpleWizardSubDataBase<PurchaseWizardData>
        {
            //--------------------------------------------------
            #region Sub-Classes

            public class Item
            {
                /// <summary>
                /// One row of the price breakdown. Value is already formatted to one decimal place,
                /// and Currency is either the price's currency or "%" for a percentage discount.
                /// </summary>
                public string Text { get; set; }

                public string Value { get; set; }

                public string Currency { get; set; }

                public IColor Color { get; set; }
            }

            #endregion

            //--------------------------------------------------
            #region Fields

            //Properties

            public static readonly IProperty CompanyNameProperty;

            /// <summary>
            /// These descriptors are created in the static constructor and listed by
            /// AvailableProperties. Validation rules are attached to their metadata there.
            /// </summary>
            public static readonly IProperty VATRegistrationNumberProperty;

            public static readonly IProperty CompanyRegistrationNumberProperty;

            public static readonly IProperty CityProperty;

            public static readonly IProperty StreetProperty;

            public static readonly IProperty ZipCodeProperty;

            public static readonly IProperty EmailProperty;

            //private

            private string _memo;
            /// <summary>
            /// Backing fields for the invoice inputs; each changes only through SetValue in its
            /// property setter.
            /// </summary>
            private string _vatRegistrationNumber;
            private string _companyRegistrationNumber;
            private string _city;
            private string _street;
            private string _zipCode;
            private string _companyName;
            private string _email;

            #endregion

            //--------------------------------------------------
            #region Constructor

            static PurchasePageData()
            {
                //Validation in contact
                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(StringContact.ValueProperty.Metadata, EmailValidationRule.Instance, typeof(Email), "InvoicePropertiesControl");

                // Rules registered for the "InvoicePropertiesControl" context. They are keyed to a
                // contact type, so Email gets email validation and CompanyRegistrationNumber a
                // non-empty check. VATRegistrationNumber and WebSite get a null rule.
                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(StringContact.ValueProperty.Metadata, StringValidationRule.NonEmptyStringValidation, typeof(CompanyRegistrationNumber), "InvoicePropertiesControl");

                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(StringContact.ValueProperty.Metadata, null, typeof(VATRegistrationNumber), "InvoicePropertiesControl");

                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(StringContact.ValueProperty.Metadata, null, typeof(WebSite), "InvoicePropertiesControl");

                //Validation in Address

                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(Address.CityProperty.Metadata, MultiCultureStringValidationRule.NonEmptyValueValidation, null, "InvoicePropertiesControl");

                // Address city and street use the multi-culture non-empty rule, while zip code
                // uses the plain string rule.
                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(Address.StreetProperty.Metadata, MultiCultureStringValidationRule.NonEmptyValueValidation, null, "InvoicePropertiesControl");

                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(Address.ZipCodeProperty.Metadata, StringValidationRule.NonEmptyStringValidation, null, "InvoicePropertiesControl");

                //Validation in company

                LorsaRa.Common.WPF.Metadata.ValidationRule.SetValue(Company.NameProperty.Metadata, MultiCultureStringValidationRule.NonEmptyValueValidation, null, "InvoicePropertiesControl");

                // Within the same context, the company's contact person, web site and phone number
                // are switched off through IsEnabled.
                LorsaRa.Common.Metadata.IsEnabled.SetValue(Company.ContactPersonProperty.Metadata, false, null, "InvoicePropertiesControl");

                LorsaRa.Common.Metadata.IsEnabled.SetValue(Company.WebSiteProperty.Metadata, false, null, "InvoicePropertiesControl");

                LorsaRa.Common.Metadata.IsEnabled.SetValue(Company.PhoneNumberProperty.Metadata, false, null, "InvoicePropertiesControl");

                //Properties

                CompanyNameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.CompanyName), true, false, new ResourceValue<string>("Company"), null);
                // Every page descriptor gets a non-empty string rule except
                // CompanyRegistrationNumber, which has none, and Email, which uses the email rule.
                // OnCanPurchase follows the same split.
                LorsaRa.Common.WPF.Metadata.ValidationRule[CompanyNameProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

                VATRegistrationNumberProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.VATRegistrationNumber), true, false, new ResourceValue<string>("VATRegistrationNumber"), null);
                LorsaRa.Common.WPF.Metadata.ValidationRule[VATRegistrationNumberProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

                CompanyRegistrationNumberProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.CompanyRegistrationNumber), true, false, new ResourceValue<string>("CompanyRegistrationNumber"), null);

                CityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.City), true, false, new ResourceValue<string>("City"), null);
                LorsaRa.Common.WPF.Metadata.ValidationRule[CityProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

                StreetProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.Street), true, false, new ResourceValue<string>("Street"), null);
                LorsaRa.Common.WPF.Metadata.ValidationRule[StreetProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

                ZipCodeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.ZipCode), true, false, new ResourceValue<string>("ZipCode"), null);
                LorsaRa.Common.WPF.Metadata.ValidationRule[ZipCodeProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

                EmailProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<PurchasePageData>(nameof(PurchasePageData.Email), true, false, new ResourceValue<string>("Email"), null);
                LorsaRa.Common.WPF.Metadata.ValidationRule[EmailProperty.Metadata] = EmailValidationRule.Instance;
            }

            /// <summary>
            /// Called from the wizard constructor after Plugins and RolePrices are assigned,
            /// because SetFromPrice reads RolePrices[0].
            /// </summary>
            public PurchasePageData(PurchaseWizardData parentData) : base(parentData)
            {
                // Both checks throw before any price rows are built, so a page is never left half
                // set up.
                if (ParentData.Update) { throw new Exception("Payed updates are not supported at the moment."); }

                if (ParentData.Plugins.Length != 1) { throw new Exception("Only one plugin can be purchased at the moment."); }

                //Vypocte cenu pluginu podle ceniku a vytvori polozky, ktere se zobrazi v prohlizeci.
                SetFromPrice();
            }

            #endregion

            //--------------------------------------------------
            #region Commands

            public ICommand PurchaseCommand => ParentData["Purchase"];

            #endregion

            //--------------------------------------------------
            #region Properties

            public PurchasePageData.Item[] Items { get; private set; }

            /// <summary>
            /// Memo is optional. It has no property descriptor and no rule, and it is added to the
            /// email only when it is not empty.
            /// </summary>
            public string Memo
            {
                get => _memo;
                // SetValue receives the inequality result, so assigning an equal value raises no
                // property change.
                set => SetValue("Memo", _memo != value, value, ref _memo);
            }

            public string VATRegistrationNumber
            {
                get => _vatRegistrationNumber;
                set => SetValue("VATRegistrationNumber", _vatRegistrationNumber != value, value, ref _vatRegistrationNumber);
            }

            public string CompanyRegistrationNumber
            {
                get => _companyRegistrationNumber;
                set => SetValue("CompanyRegistrationNumber", _companyRegistrationNumber != value, value, ref _companyRegistrationNumber);
            }

            public string City
            {
                get => _city;
                set => SetValue("City", _city != value, value, ref _city);
            }

            public string Street
            {
                get => _street;
                set => SetValue("Street", _street != value, value, ref _street);
            }

            public string ZipCode
            {
                get => _zipCode;
                set => SetValue("ZipCode", _zipCode != value, value, ref _zipCode);
            }

            public string CompanyName
            {
                get => _companyName;
                set => SetValue("CompanyName", _companyName != value, value, ref _companyName);
            }

            public string Email
            {
                get => _email;
                set => SetValue("Email", _email != value, value, ref _email);
            }

            /// <summary>
            /// Yields the seven descriptors in this fixed order. Memo is not among them.
            /// </summary>
            public override IEnumerable<IProperty> AvailableProperties
            {
                get
                {
                    yield return CompanyNameProperty;
                    yield return CityProperty;
                    yield return StreetProperty;
                    yield return ZipCodeProperty;
                    yield return EmailProperty;
                    yield return CompanyRegistrationNumberProperty;
                    yield return VATRegistrationNumberProperty;
                }
            }

            #endregion

            //--------------------------------------------------
            #region Methods

            public void MoveToSendEmailPage(bool async = true)
            {
                // Reuses an existing sending page, so pressing Purchase again after going back
                // does not add a second one.
                var page = ParentData.Pages.FirstOrDefault(p => p is SendingEmailPageData) as SendingEmailPageData;
                if (page == null)
                {
                    page = new SendingEmailPageData(this);
                    ParentData.Pages.Add(page);
                }
                // The page is made current before sending starts, so Result and the UI already
                // refer to it while the send is in progress.
                ParentData.Pages.Current = page;
                page.CreateAndSendEmail(async);
            }

            private void SetFromPrice()
            {
                // With no price, Items becomes null rather than an empty array.
                if (ParentData.RolePrices.IsNullOrEmpty())
                {
                    Items = null;
                    return;
                }

                var items = new List<PurchasePageData.Item>();
                // Only the first price is used; the constructor stores exactly one.
                var price = ParentData.RolePrices[0];

                // The standard price and discount rows appear only when discounts exist. Otherwise
                // the list holds just the final-price row.
                if (!price.Discounts.IsNullOrEmpty())
                {
                    //Display original price
                    items.Add(new PurchasePageData.Item
                    {
                        Text = Resources.StandardPrice,
                        Value = price.OriginalPrice.ToString("F1"),
                        Currency = price.Currency,
                        Color = new ColorSRGB(44, 53, 143)
                    });

                    foreach (var discount in price.Discounts)
                    {
                        // A percentage discount's Amount is a fraction, so it is scaled by 100.
                        // For example, 0.15 becomes "15.0" with "%". A fixed discount shows its
                        // amount in the price currency, so 20 becomes "20.0".
                        if (discount.IsPercentageDiscount)
                        {
                            items.Add(new PurchasePageData.Item
                            {
                                Text = discount.Description,
                                Value = (discount.Amount * 100).ToString("F1"),
                                Currency = "%",
                                Color = new ColorSRGB(94, 149, 00),
                            });
                        }
                        else
                        {
                            items.Add(new PurchasePageData.Item
                            {
                                Text = discount.Description,
                                Value = discount.Amount.ToString("F1"),
                                Currency = price.Currency,
                                Color = new ColorSRGB(94, 149, 0)
                            });
                        }
                    }
                }

                //Display final price
                items.Add(new PurchasePageData.Item
                {
                    Text = Resources.FinalPrice,
                    Value = price.RoundedFinalPrice.ToString("F1"),
                    Currency = price.Currency,
                    Color = new ColorSRGB(240, 0, 0)
                });

                // Example: OriginalPrice 100 with a 0.2 percentage discount and RoundedFinalPrice
                // 80 gives three rows: "100.0" currency, "20.0" %, and "80.0" currency.
                Items = items.ToArray();
            }

            #endregion
        }

        /// <summary>
        /// Shows and drives the sending of the order email. State moves from Sending to Succeded or
        /// Failed, and the Succeded transition notifies the plugins.
        /// </summary>
        public class SendingEmailPageData : SimpleWizardSubDataBase<PurchaseWizardData>
        {
            //--------------------------------------------------
            #region Fields

            private string _emailText;
            /// <summary>
            /// Remaining resend attempts after an asynchronous failure. It is set only in
            /// CreateAndSendEmail, so resends draw on the same count.
            /// </summary>
            private int _sendTryOuts;
            /// <summary>
            /// Starts at Sending in the constructor, so the page shows progress before any send
            /// call runs.
            /// </summary>
            private EmailSendingState _state;

            #endregion

            //--------------------------------------------------
            #region Constructor

            public SendingEmailPageData(PurchasePageData purchasePageData) : base(purchasePageData.ParentData)
            {
                // The purchase page is used only to reach the shared wizard data.
                _state = EmailSendingState.Sending;
            }

            #endregion

            //--------------------------------------------------
            #region Properties

            public EmailSendingState State
            {
                get => _state;
                set => SetValue("State", _state != value, value, ref _state);
            }

            #endregion

            //--------------------------------------------------
            #region Commands

            public ICommand OkCommand => ParentData["OK"];

            #endregion

            //--------------------------------------------------
            #region Methods

            public void CreateAndSendEmail(bool async = true)
            {
                // The text is built once per send and kept. Resends and CopyEmailToClipBoard reuse
                // it, and the clipboard copy gets null if nothing has been sent yet.
                _emailText = ParentData.CreatePurchasePluginEmailText();

                // With the postfix check in OnEmailSendCompleted, a count of 3 allows three
                // resends after the first failure, so up to four attempts in all.
                _sendTryOuts = 3;

                if (async) { SendEmailAsync(); }
                else { SendEmail(); }
            }

            public void CopyEmailToClipBoard()
            {
                ((BuildingDesignInitialization)BuildingDesignInitialization.Instance).ServiceProvider.GetService<IClipboardService>().SetText(_emailText);
            }

            /// <summary>
            /// Both send paths report their outcome only by setting State. This override therefore
            /// runs OnPurchased once State becomes Succeded, after the base notification.
            /// </summary>
            protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
            {
                base.DoOnPropertyChanged(propertyName, newValue, oldValue);

                if (propertyName == "State" && State == EmailSendingState.Succeded)
                {
                    // In update mode the stored plugins are matched by Id against the host's
                    // loaded plugins, and only the matches are notified. Otherwise each stored
                    // plugin is notified directly.
                    if (ParentData.Update)
                    {
                        foreach (var availablePlugin in ParentData.Plugins)
                        {
                            var plugin = ((BuildingDesignInitialization)BuildingDesignInitialization.Instance).PluginHost.LoadedPlugins.FirstOrDefault(p => p.Id == availablePlugin.Id);

                            if (plugin != null) { plugin.OnPurchased(); }
                        }
                    }
                    else
                    {
                        foreach (var plugin in ParentData.Plugins)
                        {
                            plugin.OnPurchased();
                        }
                    }
                }
            }

            private void SendEmailAsync()
            {
                var subject = Resources.PurchasePluginEmailHeader;

                // A new client is created for each attempt. OnEmailSendCompleted detaches the
                // handler and disposes it, and a resend creates a fresh one.
                var smtpClient = ((BuildingDesignInitialization)BuildingDesignInitialization.Instance).CreateSmtpClient();
                smtpClient.SendCompleted += OnEmailSendCompleted;

                State = EmailSendingState.Sending;
                // Recipient is the address passed to the wizard constructor, and the body is the
                // stored email text.
                var mail = new MailMessage("noreply@vendor.example", ParentData._bradazaEmail, subject, _emailText);

                try
                {
                    // The message is passed as the user token so the completion handler can get it
                    // back from e.UserState and dispose it.
                    smtpClient.SendAsync(mail, mail);
                }
                catch (Exception ex)
                {
                    // When SendAsync throws here the completion handler never releases the client
                    // and message, so they are detached and disposed in this block. The error is
                    // reported and State is set to Failed with no resend.
                    smtpClient.SendCompleted -= OnEmailSendCompleted;
                    smtpClient.Dispose();
                    mail.Dispose();
                    BuildingDesignInitialization.Instance.IssueReporter.AddToLogAndSendReportAsync(ex, null);
                    State = EmailSendingState.Failed;
                }
            }

            /// <summary>
            /// The blocking variant makes a single attempt with no retries. The client and message
            /// are disposed by the using blocks whatever the outcome.
            /// </summary>
            private void SendEmail()
            {
                var subject = Resources.PurchasePluginEmailHeader;

                State = EmailSendingState.Sending;

                using (var smtpClient = ((BuildingDesignInitialization)BuildingDesignInitialization.Instance).CreateSmtpClient())
                {
                    using (var mail = new MailMessage("noreply@vendor.example", ParentData._bradazaEmail, subject, _emailText))
                    {
                        try
                        {
                            smtpClient.Send(mail);
                            // State is set only after Send returns, so the plugins are notified
                            // only once the message has been handed to the SMTP server.
                            State = EmailSendingState.Succeded;
                        }
                        catch (Exception ex)
                        {
                            BuildingDesignInitialization.Instance.IssueReporter.AddToLogAndSendReportAsync(ex, null);
                            State = EmailSendingState.Failed;
                        }
                    }
                }
            }

            /// <summary>
            /// Runs once per asynchronous attempt. It first releases that attempt's client and
            /// message, so a resend starts clean.
            /// </summary>
            private void OnEmailSendCompleted(object sender, AsyncCompletedEventArgs e)
            {
                (sender as SmtpClient).SendCompleted -= OnEmailSendCompleted;
                (sender as SmtpClient).Dispose();

                var mail = e.UserState as MailMessage;
                mail.Dispose();

                if (e.Error != null)
                {
                    var message = e.Error.Message;

                    // Every send error is logged before it is examined.
                    ApplicationLog.Instance.AddException(e.Error);

                    if ((message.Contains("5.5.4")) || (message.Contains("5.7.1")) || ((message != null) && (message.Contains(message))))
                    {
                        // The message box needs a running WPF application, so it is skipped when
                        // none exists. GoBack still runs.
                        if (System.Windows.Application.Current != null)
                        {
                            LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current, Resources.UserEmailInvalid, DeploymentManager.Instance.ApplicationName, BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Error, BradazaMessageBoxResult.None);
                        }
                        // GoBack returns to the purchase page so the user can correct the details.
                        // State is left as Sending.
                        ParentData.GoBack();
                        return;
                    }

                    // The old value is compared and then decremented. With 3 remaining, failures
                    // see 3, 2 and 1 and resend, and the next failure sees 0 and sets Failed.
                    if (_sendTryOuts-- > 0)
                    {
                        SendEmailAsync();
                        return;
                    }

                    State = EmailSendingState.Failed;
                }
                else
                {
                    State = EmailSendingState.Succeded;
                }
            }

            #endregion
        }

        #endregion

        //--------------------------------------------------
        #region Fields

        private bool _update;
        /// <summary>
        /// Recipient of the order email. The constructor requires it to be non-empty.
        /// </summary>
        private string _bradazaEmail;
        private string _header;

        #endregion

        //--------------------------------------------------
        #region Constructor

        public PurchaseWizardData(string userName, IPlugin plugin, RolePrice price, string bradazaEmail = "registration@vendor.example") : base(null)
        {
            // Arguments are checked before anything is assigned, so an invalid call builds no
            // pages.
            ValidationHelper.ValidateNonNullOrEmptyArgument(userName, nameof(userName));
            ValidationHelper.ValidateNonNullArgument(plugin, "Plugin");
            ValidationHelper.ValidateNonNullOrEmptyArgument(bradazaEmail, nameof(bradazaEmail));
            ValidationHelper.ValidateNonNullArgument(price, nameof(price));

            // Plugins and RolePrices are single-element arrays with matching indexes;
            // CreatePurchasePluginEmailText pairs them by index.
            Plugins = new[] { plugin };
            RolePrices = new[] { price };
            _update = false;
            _bradazaEmail = bradazaEmail;
            _header = string.Empty;
            UserName = userName;

            // Must follow the assignments above, because the page constructor reads Update,
            // Plugins and RolePrices.
            Pages.Add(new PurchasePageData(this));
            Pages.CurrentIndex = 0;
        }

        #endregion

        //--------------------------------------------------
        #region Properties

        public IPlugin[] Plugins { get; }

        public RolePrice[] RolePrices { get; }

        /// <summary>
        /// Set to false in the constructor; PurchasePageData throws on construction when it is
        /// true.
        /// </summary>
        public bool Update => _update;

        public string BradazaEmail => _bradazaEmail;

        /// <summary>
        /// True only when the current page is the sending page and its State is Succeded. Every
        /// other page or state gives false.
        /// </summary>
        public object Result
        {
            get
            {
                if (Pages.Current is SendingEmailPageData)
                {
                    return (Pages.Current as SendingEmailPageData).State == EmailSendingState.Succeded;
                }
                return false;
            }
        }

        public string Header
        {
            get => _header;
            set => SetValue("Header", _header != value, value, ref _header);
        }

        public string UserName { get; private set; }



        #endregion

        //--------------------------------------------------
        #region Methods

        public string CreatePurchasePluginEmailText()
        {
            // First throws if no purchase page exists. The constructor adds one as the first page.
            var pageData = Pages.OfType<PurchasePageData>().First();
            var sb = new StringBuilder();

            sb.AppendLine(Resources.PurchasePluginEmailText1WithPrice);

            // Writes one line per plugin with its final price. For example, RoundedFinalPrice
            // 149.5 in EUR gives the plugin text followed by " - 149.5 EUR".
            for (int i = 0; i < Plugins.Length; i++)
            {
                var plugin = Plugins[i];
                var price = RolePrices[i];

                sb.Append(DeploymentManager.FormatPluginForRoleCheck(plugin));
                sb.Append(string.Format(" - {0} {1}", price.RoundedFinalPrice.ToString("F1"), price.Currency));
                sb.AppendLine();
            }
            
            sb.AppendLine();
            // Each invoice field goes on its own "label : value" line, with city, street and zip
            // joined by Address.ToString.
            sb.AppendLine(string.Format("{0} : {1}", LorsaRa.Common.Properties.Resources.Name, pageData.CompanyName));
            sb.AppendLine(string.Format("{0} : {1}", LorsaRa.Data.Properties.Resources.Address, Address.ToString(pageData.City, pageData.Street, pageData.ZipCode)));
            sb.AppendLine(string.Format("{0} : {1}", LorsaRa.Data.Properties.Resources.Email, pageData.Email));
            sb.AppendLine(string.Format("{0} : {1}", LorsaRa.Data.Properties.Resources.CompanyRegistrationNumber, pageData.CompanyRegistrationNumber));
            sb.AppendLine(string.Format("{0} : {1}", LorsaRa.Data.Properties.Resources.VATRegistrationNumber, pageData.VATRegistrationNumber));
            sb.AppendLine();
            // Appended without a line break, so the text ends here when there is no memo. A memo
            // gets its own preceding line break.
            sb.Append(string.Format("{0} : {1}", Resources.UserName, UserName));

            var memo = Pages.OfType<PurchasePageData>().FirstOrDefault()?.Memo;
            if (!string.IsNullOrEmpty(memo))
            {
                sb.AppendLine();
                sb.Append(string.Format("{0} : {1}", LorsaRa.Common.Properties.Resources.Memo, memo));
            }

            return sb.ToString();
        }



        /// <summary>
        /// Registers "Purchase" and the OK command. PurchasePageData.PurchaseCommand and
        /// SendingEmailPageData.OkCommand look them up by these names.
        /// </summary>
        protected override void InitCommands()
        {
            Commands.Add(OnPurchase, OnCanPurchase, "Purchase", Resources.SendOrder);

            LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, Finish, CanFinish);
        }

        /// <summary>
        /// False on any page other than the purchase page, so Purchase is disabled while sending.
        /// It requires every invoice field except CompanyRegistrationNumber and Memo, and the email
        /// must also pass EmailValidationRule.
        /// </summary>
        private bool OnCanPurchase()
        {
            var pageData = CurrentPage as PurchasePageData;
            if (pageData == null) { return false; }

            return
            !string.IsNullOrEmpty(pageData.CompanyName) &&
            !string.IsNullOrEmpty(pageData.City) &&
            !string.IsNullOrEmpty(pageData.Street) &&
            !string.IsNullOrEmpty(pageData.ZipCode) &&
            EmailValidationRule.Instance.Validate(pageData.Email, System.Globalization.CultureInfo.CurrentCulture).IsValid &&
            !string.IsNullOrEmpty(pageData.VATRegistrationNumber);
        }

        /// <summary>
        /// The cast relies on the current page being the purchase page, which OnCanPurchase
        /// requires before this command is enabled.
        /// </summary>
        private void OnPurchase()
        {
            (CurrentPage as PurchasePageData).MoveToSendEmailPage();
        }

        #endregion
    }
}
