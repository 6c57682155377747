/*
 * Keeps a group's report settings in step with its model: each property change on the model is
 * copied into every report settings item that has that property.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using System;

namespace BuildingDesign.Report
{
    public class GroupReportSettingsViewModel : ItemViewModel
    {
        public GroupReportSettingsViewModel(DynamicProperties model, ReportSettings reportSettings, string reportTemplateFileName) : base(model, reportSettings, reportTemplateFileName)
        {
        }


        protected override void DoReceiveWeakEvent(EventArgs e)
        {
            base.DoReceiveWeakEvent(e);
            DynamicProperties.PropertyChangedEventArgs propertyChangedEventArgs = e as DynamicProperties.PropertyChangedEventArgs;
            if (propertyChangedEventArgs != null)
            {
                // Without report settings there are no items to update, and other weak events only
                // reach the base handler.
                if (ReportSettings != null)
                {
                    foreach (Item item in ReportSettings.AllItems())
                    {
                        global::BuildingDesign.Report.ReportViewViewModel.SetValueIfPropertyIsPresent(Model, item, propertyChangedEventArgs.Property);
                    }
                }
            }

        }
    }
}
