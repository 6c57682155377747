/*
 * Single-method contract that adds values for the given properties and evaluated-points group to
 * an Item.
 */
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.EvaluatedPointsGroups;
using System.Collections.Generic;

namespace BuildingDesign.Computations.Summary.Results
{
    public interface IValuesProvider
    {
        void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group);
    }
}
