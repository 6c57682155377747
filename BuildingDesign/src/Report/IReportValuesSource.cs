/*
 * Returns property-value pairs taken from an arbitrary data container object.
 */
using LorsaRa.Common.PropertyDefinitions;
using System.Collections.Generic;

namespace BuildingDesign.Report
{
    public interface IReportValuesSource
    {
        IList<PropertyValuePair> GetReportData(object dataContainer);
    }
}
