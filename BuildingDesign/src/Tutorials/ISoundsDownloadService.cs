/*
 * Asynchronously downloads sounds for a tutorial's comments in a given culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BuildingDesign.Tutorials
{
    public interface ISoundsDownloadService
    {
        Task DownloadSounds(string tutorialId, IList<string> comments, CultureInfo culture);
    }
}
