/*
 * Supplies the table columns for evaluated-points groups, which are found by the
 * "EvaluatedPointsGroup" semantic path and grouped by their "Room" parent. The static constructor
 * builds one shared sub-property that reads the Name of a group's observed value. GetProperties
 * adds it after the scene-item name and before the computation mode, then merges in the
 * table-editor properties that the owning provider reports for each node.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.PropertyProviders;

namespace BuildingDesign.Computations.Summary.Settings;

public class EvaluatedPointsGroupItemsProvider : SemanticPathItemsProvider
{
    /// <summary>
    /// Shared by every instance; GetProperties recognises it by reference, so it must stay the same
    /// object across calls.
    /// </summary>
    private static IProperty _observedValueProperty;

    static EvaluatedPointsGroupItemsProvider()
    {
		var nameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<BuildingDesign.EvaluatedPoints.ObservedValues.IEvaluatedPointValue>("Name", true, true, new ResourceValue<string>("EvaluatedValue"));

		_observedValueProperty = LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty, nameProperty);
	}

    private BaseAndHostPropertiesProvider _owner;

    public EvaluatedPointsGroupItemsProvider(BaseAndHostPropertiesProvider owner) : base(BuildingDesign.Properties.Resources.EvaluatedPointsGroups, "Room", "EvaluatedPointsGroup")
    {
        _owner = owner;
    }

    public override List<LorsaRa.Common.PropertyDefinitions.IProperty> GetProperties(IList<ISceneNode<Vector3>> items)
    {
        List<IProperty> result = new();

        result.Add(LorsaRa.Modelling.Scene.SceneItem.NameProperty);
        result.Add(_observedValueProperty);
        result.Add(Helper.ComputationModeProperty.Property);

        foreach (var item in items)
        {
            var nodeProperties = _owner.PropertiesOf(item);

            foreach (var p in nodeProperties)
            {
                if (!BDMetadata.ShowInTableEditor[p.Metadata])
                    continue;

                result.AddNotContained(p);
            }
        }

        foreach (var item in result)
        {
            // The observed-value column is the only one that does not get the ShowEditorDirectly
            // flag.
            if (object.ReferenceEquals(item, _observedValueProperty))
                continue;

            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[item.Metadata] = true;
        }

        // Sorting runs after the three fixed columns are added, so their final order is set by the
        // comparer rather than by the order of the Add calls.
        result.Sort(PropertiesGroupNameComparer.Instance);

        return result;
    }
}
