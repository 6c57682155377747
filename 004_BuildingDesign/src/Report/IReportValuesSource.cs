using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Reporting.Pages;
using LorsaRa.Common.Reporting.TextElements;
using System.Collections.Generic;

namespace BuildingDesign.Report
{
    /// <summary>
    /// Gives the property and value pairs of one object for a report.
    /// </summary>
    public interface IReportValuesSource
    {
        IList<PropertyValuePair> GetReportData(object dataContainer);
    }
}
