/*
 * Node wizard window with a minimum width of 300 that registers its control path for user settings
 * and uses the application resource under Helper.DefaultWizardControlsTemplateKey as its control
 * template.
 */
using LorsaRa.UI.WPF.UserSettings;
using BuildingDesign.Project;
using LorsaRa.UI.WPF.Wizard;
using System.Windows;
using LorsaRa.Common.Events;
using LorsaRa.Common;
using BuildingDesign.Node.Wizard;

namespace BuildingDesign.Node.Wizard
{
	public class Wizard : LorsaRa.UI.WPF.Wizard.Wizard
	{
		public Wizard( string controlPath)
		{
			MinWidth = 300.0;
			LorsaRa.UI.WPF.UserSettings.Helper.SetControlPath(this, controlPath);
			WizardControlTemplate = Application.Current.FindResource(Helper.DefaultWizardControlsTemplateKey) as DataTemplate;
		}
	}
}
