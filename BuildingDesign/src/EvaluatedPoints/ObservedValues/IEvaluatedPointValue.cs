/*
 * Observed value attached to evaluated-points groups. It notifies property changes, is
 * serializable and lists its available properties. Beyond its id, name, dynamic property,
 * material, values provider and report properties, every query takes the group it is asked for.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPointsGroups;
using System.Collections.Generic;
using System.ComponentModel;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
    public interface IEvaluatedPointValue : INotifyPropertyChanged, ISerializable, IHaveAvailableProperties
    {
        string Id { get; }
        string Name { get; }
        DynamicProperty Property { get; }

        bool NeedsUpdate { get; }
        EvaluatedPointValueMaterial Material { get; }
        IValuesProvider ValuesProvider { get; }
        IEnumerable<IProperty> ReportProperties { get; }

        /// <summary>
        /// Each of these members is resolved for one group, so one value object can give different
        /// results for different groups.
        /// </summary>
        bool IsComputed(IEvaluatedPointsGroup group);
        /// <summary>
        /// The flag selects whether the desired value is cleared as well.
        /// </summary>
        void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue);
        void OnObservedValueChanged(IEvaluatedPointsGroup group);
        double GetDesiredValue(IEvaluatedPointsGroup group);
        double GetDesiredMinimalValue(IEvaluatedPointsGroup group);
        double GetMaxValue(IEvaluatedPointsGroup group);
        double GetMidValue(IEvaluatedPointsGroup group);
        double GetMinValue(IEvaluatedPointsGroup group);
        double GetSurroundingsDesiredValue(IEvaluatedPointsGroup group);
    }
}
