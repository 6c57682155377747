/*
 * Document tab control that removes the template's HeaderPanel tab panel from its parent panel
 * once the template is applied, so no tab headers show.
 */
using System.Windows.Controls.Primitives;
using LorsaRa.UI.WPF;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using LorsaRa.UI.WPF.Documents;


namespace BuildingDesign
{
    public class DocumentsTabs : UIDocumentsTabs
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var headerPanel = LorsaRa.UI.WPF.Helper.FindChild(this, "HeaderPanel", false) as TabPanel;
            if (headerPanel != null)
            {
                if (headerPanel.Parent is Panel)
                    ((headerPanel.Parent as Panel).Children as System.Collections.IList).Remove(headerPanel);
            }
        }

        /// <summary>
        /// Key presses are not passed on to the base class.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { }
    }
}
