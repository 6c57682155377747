using System.Windows;
using System.Windows.Data;

using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;

using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Report;

namespace BuildingDesign.Evtatec.Report;

/// <summary>
/// Provides common members for generating and displaying a report of the protection evaluation.
/// </summary>
public static class Helper
{
    #region DataTemplates

    /// <summary>
    /// Returns the <see cref="DataTemplate"/> for the 'SafeIsolationDistances' <see cref="ReportElementViewModel"/> instances.
    /// </summary>
    public static DataTemplate SafeIsolationDistancesReportTemplate { get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Evtatec), nameof(SafeIsolationDistancesReportTemplate)); } }

    /// <summary>
    /// Returns the <see cref="DataTemplate"/> for the 'SpecificationsData' <see cref="ReportElementViewModel"/> instances.
    /// </summary>
    public static DataTemplate ProjectSpecificationsDataReportTemplate { get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Evtatec), nameof(ProjectSpecificationsDataReportTemplate)); } }

    /// <summary>
    /// Returns the <see cref="DataTemplate"/> for the 'EvaluatedPointsTable' <see cref="ReportElementViewModel"/> instances.
    /// </summary>
    public static DataTemplate EvaluatedPointsTableReportTemplate { get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Evtatec), nameof(EvaluatedPointsTableReportTemplate)); } }

    /// <summary>
    /// Returns the <see cref="DataTemplate"/> for the 'Scene' <see cref="ReportElementViewModel"/> instances.
    /// </summary>
    public static DataTemplate SceneReportTemplate { get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Evtatec), nameof(SceneReportTemplate)); } }

    #endregion

    #region Converters

    /// <summary>
    /// Template key for PageBorder elements.
    /// </summary>
    public static ComponentResourceKey PageBorderTemplateKey = new ComponentResourceKey(typeof(Helper), "PageBorderTemplate");

    /// <summary>
    /// Converts the 1-based page index to a visibility where the first page is visible and all other are not.
    /// </summary>
    public static IValueConverter FirstPageConverter = new DelegateConverter(v => ((int)v == 1) ? Visibility.Visible : Visibility.Collapsed);

    #endregion
}
