/*
 * Creates, opens and saves project documents as XML packages on top of a base package factory, and
 * builds project reports from XAML templates. New documents come from a wizard that runs with undo
 * recording suppressed. Files whose extension matches a plugin's import type go to that plugin's
 * importer instead of the package reader. Opening a package first compares the plugin ids listed
 * in one of its text parts with the enabled plugins, and can be refused or cancelled through
 * MissingPluginsEvent. Saving writes that list before the base save. Reader and writer are filled
 * with each library's serializers and activators, and older file versions are mapped to legacy
 * activators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.IO;
using LorsaRa.Common.XML;
using LorsaRa.Lighting;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Materials;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Project;

namespace BuildingDesign
{
    public class DocumentFactory : XMLOpcDocumentFactory
    {
        public const string FileExtension = ".bdg";
        public const string ProjectReportTemplateFileName = "Report/ProjectTemplate.xaml";
        public const string ItemReportTemplateFileName = "Report/ItemTemplate.xaml";

        /// <summary>
        /// Event arguments carrying the plugin ids a package lists but the host has not enabled; a
        /// handler sets Cancel to stop the open.
        /// </summary>
        public class MissingPluginsArgs : CancelEventArgs
        {
            IEnumerable<string> _missingPluginIds;

            public MissingPluginsArgs(IEnumerable<string> missingPluginIds)
            {
                _missingPluginIds = missingPluginIds;
            }

            public IEnumerable<string> MissingPluginIds => _missingPluginIds;
        }

        /// <summary>
        /// Package part holding the active plugin ids, one per line, written and read as UTF-16.
        /// </summary>
        private const string _pluginsListPartName = "PluginsList.txt";
        private Project.IProjectPrivateMemoService _projectPrivateMemoService;

        public event Action<Object, MissingPluginsArgs> MissingPluginsEvent;

        /// <summary>
        /// The base factory gets a creator for new documents, the document type built from the
        /// resource name and FileExtension, and two empty type lists. The creator returns a
        /// document only when navigating to the wizard returns exactly true; false or null gives
        /// null, so no document is created.
        /// </summary>
        public DocumentFactory(Project.IProjectPrivateMemoService projectPrivateMemoService) :
            base(new Func<IDocument>(() =>
            {
                var data = new Project.Wizard.Data();

                // Edits the wizard makes to the new project are kept out of its action stack while
                // suppression is active.
                using (data.Project.ActionStack.Suppress())
                {
                    var navigated = LorsaRa.Common.MVVM.NavigationService.Current.NavigateTo(data, throwException: false);
                    var project = data.Project;
                    // The project is captured before the wizard data is cleared, so the returned
                    // document keeps it.
                    data.Clear();
                    if (navigated == true)
                        return new Document<Project.Project>(project);
                    else
                        return null;
                }
            }),
                new DocumentType(Properties.Resources.Projects_DocumentTypeName, FileExtension),
                new List<DocumentType>(),
                new List<DocumentType>())
        {
            // InitReader is registered to run on a reader later and picks activators by that
            // reader's Version, while the writer is set up once here.
            Reader.Initializators.Add(InitReader);
            InitWriter();

            _projectPrivateMemoService = projectPrivateMemoService;
        }

        /// <summary>
        /// Finds this factory among the projects view model's factories; a null anywhere in the
        /// chain gives null.
        /// </summary>
        public static DocumentFactory Instance => AppInitialization<BuildingDesignInitialization>.Instance?.ProjectsViewModel?.Model?.Factories?.OfType<DocumentFactory>().FirstOrDefault();

        /// <summary>
        /// document.Data must be a Project, because its ReportSettings are read directly after the
        /// cast.
        /// </summary>
        public static LorsaRa.UI.WPF.Reports.Report CreateReport(IDocument document) => new LorsaRa.UI.WPF.Reports.Report(r => CreateReportTemplate(r)) { ReportSettings = (document.Data as Project.Project).ReportSettings, DataContext = document };
        public static ReportTemplate CreateReportTemplate(LorsaRa.UI.WPF.Reports.Report report) => CreateReportTemplate(report, ProjectReportTemplateFileName);
        public static ReportTemplate CreateItemTemplate(LorsaRa.UI.WPF.Reports.Report report) => CreateReportTemplate(report, ItemReportTemplateFileName);
        /// <summary>
        /// Loads the template from the application folder, for example Report/ItemTemplate.xaml,
        /// then adds one page border for each key of this program's ReportSettings, in key order.
        /// Other settings types add no borders.
        /// </summary>
        public static ReportTemplate CreateReportTemplate(LorsaRa.UI.WPF.Reports.Report report, string fileName)
        {
            var reportTemplate = ReportTemplate.Load(new Uri(Path.Combine(ApplicationInfo.Instance.Folder, fileName), UriKind.Absolute));
            if (report.ReportSettings is BuildingDesign.Report.ReportSettings reportSettings)
            {
                foreach (var pageBorderKey in reportSettings.PageBorderKeys)
                {
                    // Each key must name a DataTemplate resource; LoadContent builds a new element
                    // tree, so every border is its own instance.
                    var pageBorder = (Application.Current.FindResource(pageBorderKey) as DataTemplate).LoadContent() as UIElement;
                    reportTemplate.PageBorderList.Add(pageBorder);
                }
            }
            return reportTemplate;
        }


        /// <summary>
        /// The import check uses the extension of a FileStream's name in lower case, so "Plan.BDG"
        /// gives ".bdg". Other streams leave the extension null, match no import type and are read
        /// as packages by the base.
        /// </summary>
        protected override IDocument DoOpen(Stream stream, ref bool readOnly)
        {
            string extension = null;
            if (stream is FileStream)
                extension = Path.GetExtension((stream as FileStream).Name).ToLower();
              

            var item = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.ImportDocumentTypes.FirstOrDefault(t => t.Key.Extension.ToLower() == extension);

            // When no import type matches, FirstOrDefault yields a default entry whose Key is
            // null.
            if (item.Key == null)
                return base.DoOpen(stream, ref readOnly);
            else
            {
                // An imported document is opened as a new one, so saving it asks for a file
                // instead of writing the program's package over the imported one.
                readOnly = true;
                // The entry's Value is the importer, which builds the document from the stream.
                return item.Value(stream);
            }
        }

        /// <summary>
        /// The private memo is loaded after the base has finished opening, and IsChanged is reset
        /// so loading does not count as an edit.
        /// </summary>
        protected override void OnOpenEnd(Package package, IDocument document)
        {
            base.OnOpenEnd(package, document);
            var project = document?.Data as Project.Project;
            if (project != null)
            {
                _projectPrivateMemoService?.LoadPrivateMemo(project);
            }
            document.IsChanged = false;
        }

        /// <summary>
        /// Missing ids are the listed ids minus the enabled ids, with duplicates dropped by Except.
        /// For example, list {A, B} with A enabled gives {B}. With no subscriber the open is
        /// refused; otherwise it goes on unless a handler sets Cancel.
        /// </summary>
        protected override bool OnOpenStart(Package package)
        {
            var missingPlugins = ReadpluginsList(package).Except(AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPlugins.Select(p => p.Id)).ToArray();
            if (missingPlugins.Length > 0)
            {
                if (MissingPluginsEvent != null)
                {
                    var args = new MissingPluginsArgs(missingPlugins);
                    MissingPluginsEvent(this, args);
                    if (args.Cancel == true)
                        return false;
                }
                else
                    return false;
            }
            return base.OnOpenStart(package);
        }

        /// <summary>
        /// The plugin list part is added before the base save, so it is written into the same
        /// package.
        /// </summary>
        protected override void OnSaveStart(Package package, IDocument document)
        {
            AddPluginListPart(package, document);
            base.OnSaveStart(package, document);
        }

        /// <summary>
        /// The memo is saved after the base save; a document whose data isn't a Project passes
        /// null.
        /// </summary>
        protected override void OnSaveEnd(Package package, IDocument document)
        {
            base.OnSaveEnd(package, document);
            _projectPrivateMemoService?.SavePrivateMemo(document?.Data as Project.Project);
        }

        /// <summary>
        /// Each library helper registers its serializers on the shared Writer. CurveDashStyle
        /// values are compared with their own Equals, and binary data goes to an in-memory stream.
        /// </summary>
        private void InitWriter()
        {
            LorsaRa.Common.Helper.AddXMLSerializators(Writer);
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(Writer);
            LorsaRa.Common.WPF.Helper.AddXMLSerializators(Writer);
            LorsaRa.Math.Helper.AddXMLSerializators(Writer);
            LorsaRa.Modelling.Helper.AddXMLSerializators(Writer);
            LorsaRa.Lighting.Helper.AddXMLSerializators(Writer);
            LorsaRa.Products.Electrical.Helper.AddXMLSerializators(Writer);
            BuildingDesign.Helper.AddXMLSerializators(Writer);

            Writer.EqualityComparers[typeof(CurveDashStyle)] = (a, b) => { return a.Equals(b); };

            Writer.BinaryDataStream = new MemoryStream();
        }

        private static void InitReader(IReader reader)
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.WPF.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Math.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Modelling.WPF.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Electrical.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Lighting.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);

            // One activator is registered under the current generic document type name and the UI
            // document type name, so files storing either name load as Document<Project>.
            var documentActivator = new LorsaRa.Common.Documents.Document<Project.Project>.Activator();
            reader.Activators[typeof(LorsaRa.Common.Documents.Document<Project.Project>).ToString()] = documentActivator;
            reader.Activators["LorsaRa.UI.WPF.Documents.UIDocument`1[BuildingDesign.Project.Project]"] = documentActivator;
            reader.Activators[typeof(Project.Project).ToString()] = new Project.Project.Activator();
            // This reads the activator already registered for SurfaceMaterial<Vector3>, so it must
            // stay after the helper calls that add that entry.
            reader.Activators["LorsaRa.Modelling.Scene.Materials.D3.SurfaceMaterial"] = reader.Activators[typeof(LorsaRa.Modelling.Scene.Materials.SurfaceMaterial<Vector3>).ToString()];

            // Files below version 8 read MultiCulture<string> with the legacy activator.
            if (reader.Version < 8)
            {
                reader.Activators[typeof(LorsaRa.Common.Collections.MultiCulture<string>).ToString()] = new LorsaRa.Common.Collections.MultiCulture<string>.OldBDActivator();
            }

            // Before version 15, index polygons and polylines use their own activators in a
            // channel list. From 15 on, the polygons are read as an unaligned binary channel list
            // built with CreateIndexPolygonFromBytes.
            if (reader.Version < 15)
            {
                LorsaRa.Common.XML.Helper.AddChannelListActivator<IndexPolygon, string>(reader.Activators);
                reader.Activators[typeof(IndexPolygon).ToString()] = new IndexPolygon.Activator();
                reader.Activators[typeof(IndexPolyline).ToString()] = new IndexPolyline.Activator();
            }
            else
                LorsaRa.Common.XML.Helper.AddBinnaryUnalignedChannelListActivator<IndexPolygon, string>(reader.Activators, LorsaRa.Math.Helper.CreateIndexPolygonFromBytes);
        }

        /// <summary>
        /// Writes the ids of the project's active plugins; when Data isn't a Project or
        /// ActivePlugins returns null, no part is written.
        /// </summary>
        private void AddPluginListPart(Package package, IDocument document)
        {
            var plugins = (document.Data as Project.Project)?.ActivePlugins()?.Select(p => p.Id).ToArray();
            if (plugins == null)
                return;
            else
                using (var ms = new MemoryStream())
                using (var sw = new StreamWriter(ms, System.Text.Encoding.Unicode))
                {
                    foreach (var plugin in plugins)
                    {
                        sw.WriteLine(plugin);
                    }
                    // Flush moves the writer's buffered text into the memory stream, and the
                    // rewind lets AddPart read it from the start. Without either step the part
                    // would be short or empty.
                    sw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    LorsaRa.Common.IO.Helper.AddPart(package, _pluginsListPartName, "text/plain", ms, Compression);
                }
        }

        /// <summary>
        /// Reads one id per line in the same encoding AddPluginListPart uses.
        /// </summary>
        private IList<string> ReadpluginsList(Package package)
        {
            var result = new List<string>();
            try
            {
                using (var sr = new StreamReader(LorsaRa.Common.IO.Helper.GetPart(package, _pluginsListPartName), System.Text.Encoding.Unicode))
                {
                    while (!sr.EndOfStream)
                    {
                        result.Add(sr.ReadLine());
                    }
                }
            }
            catch 
            {
                // Any exception keeps the lines read so far and adds this one fixed id, which
                // OnOpenStart then checks against the enabled plugins.
                result.Add("Velnora");
            }

            return result;
        }
    }
}
