/*
 * Imports one or more model files into a single scene node and lets the user confirm and transform
 * it in a navigated view. It returns the transformed node; a cancelled dialog or any failure gives
 * null, and failures are logged and reported in an error box.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.ModelImport;

using BuildingDesign.Properties;

using System;

namespace BuildingDesign.Services
{
    public class ModelImportService : IModelImportService
    {
        public ISceneNode<Vector3> ImportModel(String[] paths)
        {
            try {

                ISceneNode<Vector3> importedNode = AssimpModelImport.Import(paths, SurfaceModes.Front);

                ViewModel viewModel = new ViewModel(importedNode);

                // Only an explicit true result accepts the import; false or null both discard it.
                if (NavigationService.Current.NavigateTo(viewModel) == true) {

                    importedNode = viewModel.TransformedNode;

                } else {

                    importedNode = null;
                }

                viewModel.Clear();

                return importedNode;

            } catch (Exception exc) {

                ApplicationLog.Instance.AddException(exc);

                NavigationService.Current.ShowErrorMessageBox(Resources.ImportFailed);

                return null;
            }
        }
    }
}
