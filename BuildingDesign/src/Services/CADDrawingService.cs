/*
 * Reads a drawing file into a scene node for callers to add to their scene, then watches that file
 * so that edits made outside the program raise CADDrawingChanged. ImportCADDrawing stores the file
 * path in the returned node's Tag, and StartObservingDxfFile reads it from there to pick the
 * directory and file name to watch. Each watcher sends Changed and Renamed events to
 * OnDxfFileChanged. That handler uses the per-file counters in _activeDxfImportChanges to collapse
 * a burst of events into one notification. ClearDxfWatchers stops and disposes every watcher
 * created so far.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WW.Cad.Model;
using WW.Math;

namespace BuildingDesign.Services
{
    public class CADDrawingService : ICADDrawingService
    {
        /// <summary>
        /// List of watchers
        /// </summary>
        private List<FileSystemWatcher> _dxfFileWatchers;

        /// <summary>
        /// Dictionary of acivities over imported dxf files
        /// </summary>
        private Dictionary<string, int> _activeDxfImportChanges;

        /// <summary>
        /// Only the counter dictionary is created here; the watcher list stays null until
        /// StartObservingDxfFile adds the first watcher, so every use of the list checks for null
        /// first.
        /// </summary>
        public CADDrawingService()
        {
            _activeDxfImportChanges = new();
        }

        /// <summary>
        /// Raised once per burst of file changes, with the full path of the changed file as the
        /// value.
        /// </summary>
        public event EventHandler<ValueEventArgs<string>> CADDrawingChanged;

        /// <summary>
        /// Import dxf document
        /// </summary>
        /// <param name="path">path for the dxf document</param>
        /// <param name="transformation">Transformation</param>
        /// <param name="colorFactory">Color factory</param>
        /// <param name="units">Unit used in a dxf</param>
        /// <returns>Scene node wich is the dxf document</returns>
        public ISceneNode<Vector3> ImportCADDrawing(string path, ITransformation<Vector3, double> transformation, IColorFactory colorFactory, DrawingUnits units = DrawingUnits.Unspecified)
        {
            ISceneNode<Vector3> sceneToAdd = null;
            string documentName = null;

            try
            {
                //Bool to optimize polylines
                var optimizePolylines = true;

                //Dxf model
                DxfModel dxf = Dwg.ReadModel(path);

                //Take the units from the drawing
                if (units == DrawingUnits.Unspecified)
                {
                    // Units come from the drawing header only when the caller passed Unspecified;
                    // the resolved value is both handed to the reader and stored on the returned
                    // node.
                    if (dxf != null)
                    {
                        units = dxf.Header.InsUnits;
                    }
                }

                var result = Dwg.Read(new Dwg.InputData(path,
                                                        Project.Helper.DefaultMeshParameters,
                                                        tolerance: 1e-3,
                                                        arrowsSize: 100,
                                                        optimizePolylines: optimizePolylines,
                                                        importBlocks: true,
                                                        importLayers: false,
                                                        importUnused: true,
                                                        importLayerStates: false,
                                                        importUnit: units,
                                                        colorFactory: colorFactory)
                {
                    GroupedMeshPointsLimit = 1000
                }, dxf);



                if (result != null)
                {
                    // Every geometry node in the imported trees that holds a PolylineMesh is
                    // gathered into an array, then the meshes are optimized in parallel, dropping
                    // degenerate and duplicate elements within a tolerance of 1e-6.
                    Parallel.ForEach(result.SceneNodes.SelectMany(n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>().Where(n => n.Geometry is PolylineMesh).ToArray(), item =>
                    {
                        if ((item?.Geometry) is PolylineMesh mesh)
                            mesh.Optimize(new MeshOptimizationParameters(degenerate: true, duplicates: true, new Tolerances(1e-6)));
                    });

                    // The imported top-level nodes are grouped under one new root, and that root
                    // is the node returned.
                    sceneToAdd = new SceneNode<Vector3>(result.SceneNodes);
                    Helper.OptimizeDxfContent(sceneToAdd, new HashSet<IGeometryNode<Vector3>>(), new HashSet<TextNode<Vector3>>());
                    documentName = result.DocumentName;
                }
            }
            catch (UnsuportedDXFFileException ex)
            {
                // Both catch blocks log the exception, show an error message and return null, so a
                // failed import never throws to the caller; for unsupported files the message also
                // includes the DXFVersionsInfo text.
                ApplicationLog.Instance.AddException(ex);

                var messageText = Resources.UnknownDXFFile + "\n" + Resources.DXFVersionsInfo;

                LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, messageText, ApplicationInfo.Instance.Name, LorsaRa.Common.MVVM.BradazaMessageBoxButton.OK, LorsaRa.Common.MVVM.BradazaMessageBoxImage.Error, LorsaRa.Common.MVVM.BradazaMessageBoxResult.None);

                return null;
            }
            catch (System.Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);

                LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, Properties.Resources.ImportFailed, ApplicationInfo.Instance.Name, LorsaRa.Common.MVVM.BradazaMessageBoxButton.OK, LorsaRa.Common.MVVM.BradazaMessageBoxImage.Error, LorsaRa.Common.MVVM.BradazaMessageBoxResult.None);
                return null;
            }

            if (sceneToAdd != null)
            {
                // Only descendants are visited, not the new root; each one's layer is tagged with
                // the document name, so layers can be traced back to this drawing.
                foreach (ISceneNodeLayer layer in sceneToAdd.AllChildren().Select(n => n.Layer))
                {
                    layer.Tag = documentName;
                }
                sceneToAdd.Transform(transformation ?? Dxf.ImportMatrix);
                sceneToAdd.SetValue(Helper.DrawingUnitsProperty, units);
                sceneToAdd.Name = documentName;
                // The path kept in Tag is what StartObservingDxfFile later watches.
                sceneToAdd.Tag = path;
                sceneToAdd.SetSemantic("Dxf");
            }
            return sceneToAdd;
        }


        /// <summary>
        /// Create watcher for a node's dxf document
        /// </summary>
        /// <param name="dxfNode">Scene node which is a dxf document</param>
        public void StartObservingDxfFile(ISceneNode<Vector3> dxfNode)
        {
            // A node whose Tag is not a non-empty string, such as one not made by
            // ImportCADDrawing, gets no watcher.
            var dxfPath = dxfNode.Tag as string;
            if (string.IsNullOrEmpty(dxfPath))
                return;
            try
            {
                var directory = Path.GetDirectoryName(dxfPath);
                var fileName = Path.GetFileName(dxfPath);
                // A bare name such as "plan.dxf" has no directory part, so no watcher is created
                // for it.
                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
                    return;

                // A repeated call for the same directory and file name adds no second watcher.
                if (_dxfFileWatchers != null && _dxfFileWatchers.Any(w => w.Path == directory && w.Filter == fileName))
                    return;

                var watcher = new FileSystemWatcher(directory)
                {
                    Filter = fileName,
                    EnableRaisingEvents = true,
                    SynchronizingObject = new DispatcherSynchronizer()
                };

                // Renamed events also go to the handler, which lets through only renames whose new
                // name equals the watched file name.
                watcher.Changed += OnDxfFileChanged;
                watcher.Renamed += OnDxfFileChanged;

                if (_dxfFileWatchers == null)
                    _dxfFileWatchers = new List<FileSystemWatcher>();

                _dxfFileWatchers.Add(watcher);
            }
            catch (System.Exception ex)
            {
                // Failures, for example a directory that does not exist, are logged and leave no
                // watcher behind.
                ApplicationLog.Instance.AddException(ex);
            }
        }

        /// <summary>
        /// When we change something through CAD
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnDxfFileChanged(object sender, FileSystemEventArgs e)
        {
            FileSystemWatcher watcher = sender as FileSystemWatcher;

            // Events whose name is not the watched file name, such as renaming the file away to
            // another name, are ignored.
            if (watcher.Filter != e.Name)
            {
                return;

            }
            // A watcher switched off by ClearDxfWatchers drops any events that still arrive.
            if (!watcher.EnableRaisingEvents)
            {
                return;

            }

            //If the file was changed from CAD there are usually multiple changes in a very short time
            //Also the file might get locked during closing

            //To work around this we:
            //- store the number of OnDxfFileChanged calls per file, so it becomes 1 for our calling wait
            int activityCount;
            // TryGetValue leaves the count at 0 when the file has no entry yet, so the first event
            // stores 1.
            _activeDxfImportChanges.TryGetValue(e.Name, out activityCount);
            activityCount++;
            _activeDxfImportChanges[e.Name] = activityCount;

            //- we delay for 50ms each
            await Task.Delay(50);

            //- if we got multiple calls the count will be >1
            _activeDxfImportChanges.TryGetValue(e.Name, out activityCount);
            // Example: events at 0, 10 and 20 ms push the count to 1, 2 and 3. The wake-up at 50
            // ms sees 3 and lowers it to 2, and the one at 60 ms lowers it to 1. Only the wake-up
            // at 70 ms sees 1, removes the entry and notifies.
            if (activityCount > 1)
            {
                activityCount--;
                _activeDxfImportChanges[e.Name] = activityCount;
                return;
            }

            //- only when the the file has not been changed in 50ms we update
            _activeDxfImportChanges.Remove(e.Name);

            // Handlers receive the full path, while the counters are keyed by the bare file name.
            CADDrawingChanged?.Invoke(this, new(e.FullPath));
        }


        /// <summary>
        /// Clear the watchers
        /// </summary>
        public void ClearDxfWatchers()
        {
            if (_dxfFileWatchers is not null && _dxfFileWatchers.Count > 0)
            {
                foreach (var watcher in _dxfFileWatchers)
                {
                    // Raising is switched off before the handler is detached and the watcher
                    // disposed, so a handler call that arrives afterwards returns at the
                    // EnableRaisingEvents check.
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= this.OnDxfFileChanged;
                    watcher.Dispose();
                }
                _dxfFileWatchers.Clear();
            }
        }


        /// <summary>
        /// Get the dxf unit
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public DrawingUnits GetDrawingUnit(ISceneNode<Vector3> node)
        {
            // A null node yields Unspecified; otherwise the units stored by ImportCADDrawing are
            // read back.
            if (node == null)
                return DrawingUnits.Unspecified;

            return node.Value<DrawingUnits>(Helper.DrawingUnitsProperty);
        }
        
    }
}
