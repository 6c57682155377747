using LorsaRa.Common.MVVM;
using BuildingDesign.Project;
using System.Threading.Tasks;

namespace BuildingDesign.Computations.Summary
{
    /// <summary>
    /// One page of the computation summary.
    /// </summary>
    public interface ISumarryPageViewModel : IViewModel
    {
        ProjectViewModel ProjectViewModel { get; set; }
        string Header { get; }
        bool IsLoading { get; }

        /// <summary>
        /// IsLoading shows while this is running.
        /// </summary>
        Task RegenerateAsync();
    }
}
