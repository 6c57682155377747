/*
 * Asynchronous catalog access: a local models folder, loading and uploading items, and uploading,
 * removing or downloading model files, each returning a bool.
 */
using System.Threading.Tasks;

namespace BuildingDesign.ModelImport
{
    public interface IModelCatalogDataSource
    {
        string LocalModelsFolder { get; }
        Task<ModelCatalogItem[]> LoadItems();
        Task<bool> UploadItems(ModelCatalogItem[] items);
        Task<bool> UploadModel(string file);
        Task<bool> RemoveModel(string file);
        Task<bool> DownloadModel(string file);
    }
}
