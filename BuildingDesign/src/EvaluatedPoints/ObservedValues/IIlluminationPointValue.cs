/*
 * Combines the observed-value and asynchronous contracts. It adds editable and default iso-value
 * lists, a per-group desired-value setter, a hook for group property changes and a compatibility
 * check against a Radiosity computation type.
 */
using LorsaRa.Common.Collections;
using BuildingDesign.EvaluatedPointsGroups;
using System.ComponentModel;
using static LorsaRa.Lighting.Radiosity.Radiosity;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
    public interface IIlluminationPointValue : IEvaluatedPointValue, IEvaluatedPointValueAsync
    {
        NotifyChangeList<double> IsoValues { get; }
        double[] DefaultIsoValues { get; }


        void SetDesiredValue(IEvaluatedPointsGroup group, double value);
        void OnEvaluatedPointsGroupPropertyChanged(IEvaluatedPointsGroup group, PropertyChangedEventArgs e);
        bool IsCompatible(ComputationTypeEnum computationType);
    }
}
