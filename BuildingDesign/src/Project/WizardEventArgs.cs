/*
 * Carries a wizard's data and a boolean result, both set once in the constructor and read-only
 * after that.
 */
using LorsaRa.Common.MVVM;

namespace BuildingDesign.Project
{
	public class WizardEventArgs
	{
		private IWizardData _wizard;
		private bool _result;

		public WizardEventArgs(IWizardData wizard, bool result)
		{
			_wizard = wizard;
			_result = result;
		}

		public IWizardData Wizard
		{
			get { return  _wizard; }
		}

		public bool Result
		{
			get { return _result; }
		}
	}
}
