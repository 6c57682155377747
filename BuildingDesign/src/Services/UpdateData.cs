namespace BuildingDesign.Services
{
    using System;

    /// <summary>
    /// Holds information about an available application update.
    /// </summary>
    public class UpdateData
    {
        /// <summary>
        /// Stores the arguments as given, with no validation or copying of the changes array.
        /// </summary>
        public UpdateData(DateTime releaseDate, String[] changes, String setupFileURL, Boolean askUserToUpdate)
        {
            Changes = changes;
            ReleaseDate = releaseDate;
            SetupFileURL = setupFileURL;
            // When true, the user is expected to be prompted with a message box about the update.
            AskUserToUpdate = askUserToUpdate;
        }

        /// <summary>
        /// Provides access to available changes.
        /// </summary>
        public String[] Changes { get; set; }

        /// <summary>
        /// Provides access to the release date.
        /// </summary>
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Provides access to URL for download of setup file.
        /// </summary>
        public String SetupFileURL { get; set; }

        /// <summary>
        /// Provides access to value for viewing message box dialog.
        /// </summary>
        public Boolean AskUserToUpdate { get; set; }
    }
}
