/*
 * Shared property descriptors for evaluated-point groups, display-name formatting, a sorted list
 * of point values, and a Configure extension that applies spacing settings to a grid factory. The
 * static constructor has to create ObservedValueProperty before it derives the material
 * sub-property from it.
 */
namespace BuildingDesign.EvaluatedPointsGroups;

using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Project;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.Properties;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;

using System;
using System.Collections.Generic;
using System.Linq;

using P = BuildingDesign.Properties.Resources;

public static class Helper
{
    #region Fields

    public static readonly IProperty ObservedValueProperty;
    public static readonly IProperty ObservedValueMaterialProperty;
    public static readonly IProperty PointsProperty;
    public static readonly DynamicProperty IsSurroundingPointProperty;

    #endregion Fields

    #region Constructors

    static Helper()
    {
        ObservedValueProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IEvaluatedPointsGroup>("ObservedValue", true, false, new ResourceValue<string>("EvaluatedValue"));
        Metadata.Group[ObservedValueProperty.Metadata] = Properties.Resources.Group_Design;
        // A boolean defaulting to false; the surface group sets it to true on the points it places
        // along the outline.
        IsSurroundingPointProperty = DynamicProperty.Register<bool>(
           "IsSurroundingPoint",
           false,
           true,
           null,
           true);
        Metadata.IsEnabled[IsSurroundingPointProperty.Metadata] = false;

        // Points is an Owner entry grouped under Settings. Its metadata leaves it writable while
        // setting its value access flag.
        PointsProperty = new Owner("GridPointsConfiguration");
        Metadata.Name.SetValue(PointsProperty.Metadata, LorsaRa.Math.Properties.Resources.Points);
        Metadata.Group[PointsProperty.Metadata] =
           LorsaRa.Common.Properties.Resources.Group_Settings;
        Metadata.IsReadOnly.SetValue(PointsProperty.Metadata, false);
        Metadata.IsReadOnlyValue.SetValue(PointsProperty.Metadata, false);
        Metadata.IsReadOnlyValueAccess.SetValue(PointsProperty.Metadata, true);

        // This depends on ObservedValueProperty, which must already be assigned above.
        ObservedValueMaterialProperty = ObservedValueProperty.SubProperty(EvaluatedPointValue.MaterialProperty);
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// A null node gives null, and a node that is not a group gives its plain name. A group named
    /// "Grid A" observing "Illuminance" gives "Grid A - Illuminance", an unnamed group gives only
    /// "Illuminance", and a missing observed value counts as an empty name.
    /// </summary>
    public static string GetFormatedName(ISceneNode<Vector3> evaluatedPointsGroup, string context = null)
    {
        if (TypeHelper.IsNull(evaluatedPointsGroup)) return null;
        bool isGrid = evaluatedPointsGroup is IEvaluatedPointsGroup;
        if (isGrid)
        {
            string observedValueName = (evaluatedPointsGroup as IEvaluatedPointsGroup).ObservedValue?.Name ?? string.Empty;
            return string.IsNullOrEmpty(evaluatedPointsGroup.Name) ? observedValueName : $"{evaluatedPointsGroup.Name} - {observedValueName}";
        }
        return evaluatedPointsGroup.Name;
    }

    /// <summary>
    /// The computation mode name is appended in parentheses only when the project has at least two
    /// modes and the node has a mode. A null mode list leaves the name as it is.
    /// </summary>
    public static string GetFormatedName(ISceneNode<Vector3> evaluatedPointsGroup, BuildingDesign.Project.Project project, string context = null)
    {
        string result = GetFormatedName(evaluatedPointsGroup, context);
        var modes = BuildingDesign.Computations.Helper.ComputationModes(project);
        if (modes is null || modes.Count < 2)
            return result;
        var computeMode = BuildingDesign.Computations.Helper.ComputationMode(evaluatedPointsGroup);
        if (computeMode is not null)
            return $"{result} ( {computeMode.Name.CurrentOrDefault() ?? string.Empty} )";
        return result;
    }

    public static List<Tuple<ISceneNode<Vector3>, object>> GetPointsWithValues(IEvaluatedPointsGroup evaluationPointsGroup)
    {
        ValidationHelper.ValidateNonNullArgument(evaluationPointsGroup, nameof(evaluationPointsGroup));
        List<Tuple<ISceneNode<Vector3>, object>> ret = new(evaluationPointsGroup.Children.Count);
        foreach (ISceneNode<Vector3> child in evaluationPointsGroup.Children)
        {
            // A child is listed only if it carries the observed property, is enabled in the
            // structure, and holds a non-null value.
            if (child.DP.Contains(evaluationPointsGroup.ObservedValue.Property) && child.IsEnabledInStructure)
            {
                object value = child.DP[evaluationPointsGroup.ObservedValue.Property];
                if (value is not null)
                    ret.Add(new Tuple<ISceneNode<Vector3>, object>(child, value));
            }
        }
        // The list is sorted ascending by value through IComparable.
        ret.Sort((a, b) => a.Item2 is IComparable aComparable ? aComparable.CompareTo(b.Item2) : -1);
        return ret;
    }

    /// <summary>
    /// Nothing happens for a null configuration, a factory that is not an evaluated-points group,
    /// or a parent with the "Sport" semantic. ByNorm calls DeployByStandard on the two known group
    /// types.
    /// </summary>
    public static void Configure(this GridNodeOnSurfaceFactory group, ConfigurationData configuration)
    {
        if (configuration is null || group is not IEvaluatedPointsGroup)
            return;

        if (!TypeHelper.IsNull(group.Parent) && group.Parent.Semantic() == "Sport") return;

        switch (configuration.ConfigurationType)
        {
            case ConfigurationType.ByNorm:
                if (group is GridEvaluatedPointsGroupInRoom)
                    (group as GridEvaluatedPointsGroupInRoom).DeployByStandard();
                else if (group is GridEvaluatedPointsGroupOnSurface)
                    (group as GridEvaluatedPointsGroupOnSurface).DeployByStandard();
                return;

            case ConfigurationType.ByPadding:
                // Recompute is off while padding and counts change and is set back to true
                // afterwards, whatever it was before. Counts are derived per axis flag from the
                // padding and the preferred step.
                group.RecomputeOnChange = false;
                group.LeftPadding = configuration.Padding;
                group.FrontPadding = configuration.Padding;
                group.ComputeCountFromPaddingAndPreferedStep(false, configuration.Step);
                group.ComputeCountFromPaddingAndPreferedStep(true, configuration.Step);
                group.RecomputeOnChange = true;
                return;

            case ConfigurationType.ByStep:
                // This mirrors the padding case: the step is fixed in both directions, and counts
                // use the configured padding as the preferred value.
                group.RecomputeOnChange = false;
                group.WidthStep = configuration.Step;
                group.DepthStep = configuration.Step;
                group.ComputeCountFromStepAndPreferedPadding(false, configuration.Padding);
                group.ComputeCountFromStepAndPreferedPadding(true, configuration.Padding);
                group.RecomputeOnChange = true;
                return;

            default:
                return;
        }
    }

    #endregion Methods
}
