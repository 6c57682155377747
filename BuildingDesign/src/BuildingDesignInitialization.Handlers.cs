using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Text;
using LorsaRa.Data;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Products;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.UI.WPF.Reports;
using LorsaRa.UI.WPF;
using BuildingDesign.CAD;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Geolocation;
using BuildingDesign.ModelImport;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Project.Wizard;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Roof;
using BuildingDesign.Room;
using BuildingDesign.Viewers.D3D9;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System;
using Path = System.IO.Path;
using BuildingDesign.Tutorials;

namespace BuildingDesign
{
    /// <summary>
    /// Provides functionality for initializing and managing the BuildingDesign application, including services
    /// and plugin functionality. Implements change notification for property changes.
    /// </summary>
    /// <remarks>Use this class to set up the core components and configuration required by the
    /// BuildingDesign application, such as registering services, configuring qualities and loading plugins.</remarks>
    public partial class BuildingDesignInitialization : AppInitialization<BuildingDesignInitialization>, INotifyPropertyChanged
    {
        #region Methods

        /// <summary>
        /// Moves keyboard focus to the first value property whose name contains the given text, so
        /// a partial name is enough to match. When there is no control or no matching property, it
        /// does nothing.
        /// </summary>
        private void TryFocusOnProperty(PropertiesControl pc, string propertyName)
        {
            if (pc == null)
                return;

            // Contains is a substring match, so the first property in ValueProperties order wins
            // when several names share the text.
            var p = pc.ValueProperties.FirstOrDefault(p => p.Name.Contains(propertyName)) ?? null;
            if (p == null)
                return;
            var pr = pc.FindPropertyControl(p);
            if (pr != null)
            {
                // The editor's text box gets focus and selects its whole text, so typing replaces
                // the value. Other editors fall back to the presenter's own focus handling.
                TextBoxWithDefaultValue textBox = pr?.FindChild<TextBoxWithDefaultValue>();
                if (textBox != null)
                {
                    textBox.SelectAllOnFocus = true;
                    // The property row gets focus first and the text box after it, so the text box
                    // ends up with keyboard focus.
                    pr.Focus();
                    textBox.Focus();
                }
                else
                    pc.FocusOnPropertyPresenter(p);
            }
        }

        /// <summary>
        /// Checks if the plugin data directory has write access and shows a warning if not.
        /// </summary>
        private void CheckPluginFolderAccess()
        {
            // A missing access service means no check is made and no warning is shown.
            var accessService = ServiceProvider.GetService<IAccessToFilesService>();
            if (accessService == null)
                return;

            var pluginDataDir = DeploymentManager.Instance.PluginDataDirectory;
            if (!accessService.HasWriteAccessToTheFolder(pluginDataDir))
            {
                // The resource format takes the folder path as its only argument, {0}.
                var warningMessage = string.Format(
                    ResourceValue<string>.GetValue("PluginFolderAccessWarningFormat"),
                    pluginDataDir);

                // Warning only: startup goes on with a folder that cannot be written to.
                LorsaRa.Common.MVVM.Helper.ShowMessageBox(
                    NavigationService.Current,
                    warningMessage,
                    null,
                    BradazaMessageBoxButton.Ok,
                    BradazaMessageBoxImage.Warning,
                    BradazaMessageBoxResult.Undefined);
            }
        }

        /// <summary>
        /// Initializes services before the service provider is built.
        /// </summary>
        /// <remarks>This method is typically called as part of the application startup sequence to
        /// configure necessary services and ensure all required dependencies are registered before the service provider
        /// is constructed.</remarks>
        /// <param name="sender">The source of the event, typically the service provider builder.</param>
        /// <param name="e">The service collection to which services should be added before the service provider is built.</param>
        private void OnBeforeServiceProviderBuild(object sender, ServiceCollection e)
        {
            // Unsubscribes first, so plugin services are registered only once even if the event
            // fires again.
            BeforeServiceProviderBuild -= OnBeforeServiceProviderBuild;

            AddServices(e);

            // If loading fails, the error is logged and startup continues with whatever plugins
            // the repository already holds, possibly none.
            try
            {
                // Loading is skipped when plugins are already present, so an earlier load is not
                // repeated.
                if (_pluginRepository.Plugins.IsNullOrEmpty())
                    _pluginRepository.LoadPlugins();
            }
            catch (Exception e0)
            {
                ApplicationLog.Instance.AddException(e0);
            }

            // Each plugin must register its services here, because the service collection cannot
            // be changed once the provider is built.
            foreach (IPlugin plugin in _pluginRepository.Plugins)
                plugin.InitServices(e);
        }

        /// <summary>
        /// Only views of nodes that have a SceneNodeFactory node as themselves or as an ancestor
        /// qualify. Group text viewer views are always excluded.
        /// </summary>
        private static bool MeshCachePredicate(ISceneNodeView<Vector3> view)
        {
            if (view is GroupTextViewerBase.ViewBase)
                return false;

            return view.SceneNode.WithParents().Any(n => n is LorsaRa.Modelling.Scene.Nodes.Factories.SceneNodeFactory<Vector3>);
        }

        /// <summary>
        /// Initialize the qualities from resources.
        /// </summary>
        private static void InitQualities(AppInitialization appInitialization)
        {
            // Each list below defines the prefixed units offered for a quantity. For example, Gram
            // times Kilo gives kilogram and Ampere times Kilo and Milli gives kiloampere and
            // milliampere.
            var kiloContextList = new LorsaRa.Common.Qualities.MultiCultureValueContext<double>[] { LorsaRa.Common.Qualities.SI.Prefixes.Kilo };
            var kiloMilliContextList = new LorsaRa.Common.Qualities.MultiCultureValueContext<double>[] { LorsaRa.Common.Qualities.SI.Prefixes.Kilo, LorsaRa.Common.Qualities.SI.Prefixes.Milli };
            var anglQualityList = new LorsaRa.Common.Qualities.Quality<double>[] { LorsaRa.Common.Qualities.Units.ArcDegree };

            var kilogramQualityList = LorsaRa.Common.Qualities.Helper.Multiply(LorsaRa.Common.Qualities.SI.Base.Gram, kiloContextList);
            var kiloMilliAmpereQuantityQualityList = LorsaRa.Common.Qualities.Helper.Multiply(LorsaRa.Common.Qualities.SI.Base.Ampere, kiloMilliContextList);
            var kiloVoltQualityList = LorsaRa.Common.Qualities.Helper.Multiply(LorsaRa.Common.Qualities.SI.Derived.Volt, kiloContextList);
            var kiloWattQualityList = LorsaRa.Common.Qualities.Helper.Multiply(LorsaRa.Common.Qualities.SI.Derived.Watt, kiloContextList);

            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.PlaneAngle, anglQualityList);
            // Length offers only the meter here. The displayed length unit comes from the user
            // setting further down.
            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.Length, new LorsaRa.Common.Qualities.Quality<double>[] { LorsaRa.Common.Qualities.SI.Base.Meter });
            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.Mass, kilogramQualityList);
            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.ElectricCurrent, kiloMilliAmpereQuantityQualityList);
            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.Voltage, kiloVoltQualityList);
            appInitialization.ContextToQualities.Add(LorsaRa.Common.Qualities.Quantities.Power, kiloWattQualityList);

            appInitialization.ContextToDisplayQuality.Add(LorsaRa.Common.Qualities.Quantities.PlaneAngle, LorsaRa.Common.Qualities.Units.ArcDegree);
            appInitialization.ContextToDisplayQuality.Add(LorsaRa.Common.Qualities.Quantities.Mass, LorsaRa.Common.Qualities.SI.Base.Kilogram);
            appInitialization.ContextToDisplayQuality.Add(LorsaRa.Common.Qualities.Quantities.Frequency, LorsaRa.Common.Qualities.SI.Derived.Hertz);
            appInitialization.ContextToDisplayQuality.Add(LorsaRa.Common.Qualities.Quantities.Power, LorsaRa.Common.Qualities.SI.Derived.Watt);
            // The display unit for length is read from application settings, so it follows the
            // user's saved choice and is not fixed here.
            appInitialization.ContextToDisplayQuality.Add(LorsaRa.Common.Qualities.Quantities.Length, ApplicationSettings.Instance.GetValue<LorsaRa.Common.Qualities.IQuality>(BuildingDesign.Helper.LenghtQualityProperty));

            //Spinner
            UpDownViewModel<double>.QualityContextIdToStep[LorsaRa.Common.Qualities.SI.Base.Meter.Context.Id] = 0.025;
            // Spinner steps are 0.025 m for lengths. For angles the step is 10 degrees, stored in
            // radians as about 0.1745.
            UpDownViewModel<double>.QualityContextIdToStep[LorsaRa.Common.Qualities.Units.ArcDegree.Context.Id] = LorsaRa.Math.AngleHelper.DegreeToRadian(10);
        }

        /// <summary>
        /// Disables the transformation property for geometry with transformation.
        /// </summary>
        /// <remarks>This method sets the metadata for the transformation property of
        /// GeometryWithTransformation of Vector3 to be disabled.</remarks>
        private static void DisableGeometryTransformationProperty()
        {
            // Turns off editing of the transformation property on every transformed geometry,
            // because the metadata key is shared by all of them.
            LorsaRa.Common.Metadata.IsEnabled[GeometryWithTransformation<Vector3>.TransformationProperty.Metadata] = false;
        }

        /// <summary>
        /// Disables geometry and material properties for the specified geometry type.
        /// </summary>
        /// <remarks>This method updates metadata to indicate that geometry and material properties are
        /// not enabled for the specified type.</remarks>
        /// <typeparam name="T">A type that implements IGeometry and must be a class.</typeparam>
        private static void DisableGeometryAndMaterialProperties<T>() where T : class, IGeometry<Vector3>
        {
            // Both flags are keyed on the closed generic property metadata, so they affect only
            // nodes of geometry type T.
            LorsaRa.Common.Metadata.IsEnabled[GeometryNode<T, Vector3>.GeometryProperty.Metadata] = false;
            LorsaRa.Common.Metadata.IsEnabled[GeometryNode<T, Vector3>.MaterialProperty.Metadata] = false;
        }

        /// <summary>
        /// Undoes OnReportViewerLoaded: it restores the default close handlers and detaches the
        /// closing interceptor. It also unsubscribes itself, so each load needs its own
        /// subscription.
        /// </summary>
        private static void OnReportViewerUnloaded(object sender, RoutedEventArgs e)
        {
            (sender as ViewHost).Unloaded -= OnReportViewerUnloaded;
            LorsaRa.UI.WPF.Helper.RegisterCloseHandlers(true, Application.Current, Instance.ProjectsViewModel);
            Application.Current.MainWindow.Closing -= OnWindowClosing;
        }

        /// <summary>
        /// While the report viewer is loaded, the default close handlers are switched off and
        /// window closing is routed to the view's Back command.
        /// </summary>
        private static void OnReportViewerLoaded(object sender, RoutedEventArgs e)
        {
            LorsaRa.UI.WPF.Helper.RegisterCloseHandlers(false, Application.Current, Instance.ProjectsViewModel);
            Application.Current.MainWindow.Closing += OnWindowClosing;
        }

        /// <summary>
        /// Prevents the window from closing initially, then notifies the view model to handle the close action. Designed
        /// for scenarios where closing a window requires custom handling, such as saving data or executing a command
        /// before exit.
        /// </summary>
        /// <remarks>Setting e.Cancel to true blocks the window from closing immediately. The method then
        /// attempts to execute a command named "Back" on the window's view model, if available, allowing for
        /// coordinated shutdown logic.</remarks>
        /// <param name="sender">The source of the Window.Closing event. Expected to be a Window instance.</param>
        /// <param name="e">The event data for the Closing event, which can be used to cancel the close operation.</param>
        private static void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always cancelled here. The window closes only if the Back command later
            // leads to that.
            e.Cancel = true;
            var window = sender as Window;
            window?.FindChild<ViewHost>()?.ViewModel?.ExecuteCommand("Back", null);
        }

        /// <summary>
        /// Clears the report shown on the page, then rebuilds the current project's 3D view mode.
        /// Any missing link in the chain silently skips the step that depends on it.
        /// </summary>
        private void ClearReportAndRecreateViewMode(object s, RoutedEventArgs e)
        {
            var report = ((s as Page)?.Content as ViewHost)?.ViewModel as LorsaRa.UI.WPF.Reports.ReportViewViewModel;
            var r = report?.Report;
            var currentProjectViewModel = ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;
            report?.Clear();
            var viewmode3D = currentProjectViewModel?.Model?.ViewMode3D();
            viewmode3D?.ReCreateViewMode();
        }

        /// <summary>
        /// UI-Element to visualize an disabled property.
        /// </summary>
        private class DisabledAddorner : Adorner
        {
            /// <summary>
            /// Creates the adorner for the specified control.
            /// </summary>
            /// <param name="adornedElement">The control to overlay.</param>
            public DisabledAddorner(Control adornedElement) : base(adornedElement)
            {
            }

            /// <summary>
            /// Handles the rendering of the visual representation when the control is disabled.
            /// </summary>
            /// <remarks>This method overrides the default rendering behavior to display an overlay when
            /// the control is disabled. It draws a semi-transparent rectangle over the control area to indicate its
            /// disabled state.</remarks>
            /// <param name="drawingContext">The drawing context used for rendering the visual representation.</param>
            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);

                // A light gray overlay at half opacity lets the disabled control still show
                // through.
                SolidColorBrush transGrayBrush = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                transGrayBrush.Opacity = 0.5;

                // The rectangle covers the adorned element's full actual size, starting at its
                // top-left corner.
                drawingContext.DrawRectangle(transGrayBrush, null, new Rect(new Size(ActualWidth, ActualHeight)));
            }
        }

        internal class NoOpDisposable : IDisposable
        {
            /// <summary>
            /// Does nothing, so it can stand in wherever an IDisposable is required but nothing
            /// needs releasing.
            /// </summary>
            public void Dispose()
            { }
        }

        #endregion
    }
}
