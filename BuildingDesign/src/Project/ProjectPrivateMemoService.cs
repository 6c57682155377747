/*
 * Keeps each project's private memo as a plain text file in a fixed root folder, named from the
 * project's Date. LoadPrivateMemo resets the memo and then reads the file if there is one;
 * SavePrivateMemo deletes the file when the memo is empty and writes it otherwise. Read and write
 * errors are logged rather than thrown.
 */
using LorsaRa.Common;
using System;
using System.IO;

namespace BuildingDesign.Project;

public class ProjectPrivateMemoService : IProjectPrivateMemoService
{
    #region Constructors

    /// <summary>
    /// The root folder is only checked for null or empty here; whether it exists matters only when
    /// a memo is read or written.
    /// </summary>
    public ProjectPrivateMemoService(string rootFolder)
    {
        ValidationHelper.ValidateNonNullOrEmptyArgument(rootFolder, nameof(rootFolder));
        _rootFolder = rootFolder;
    }

    #endregion

    #region IProjectPrivateMemoService Members

    public void LoadPrivateMemo(Project project)
    {
        ValidationHelper.ValidateNonNullArgument(project, nameof(project));
        // Reset first, so a project with no memo file, or whose file cannot be read, ends with a
        // null memo rather than one left over from before.
        project.PrivateMemo = null;
        // The file name is the decimal tick count of project.Date with no extension, so the memo
        // is tied to the Date value alone.
        string fileName = Path.Combine(_rootFolder, project.Date.Ticks.ToString());
        if (File.Exists(fileName))
        {
            try
            {
                project.PrivateMemo = File.ReadAllText(fileName);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
        }
    }

    public void SavePrivateMemo(Project project)
    {
        ValidationHelper.ValidateNonNullArgument(project, nameof(project));
        string fileName = Path.Combine(_rootFolder, project.Date.Ticks.ToString());
        // A null or empty memo removes the file instead of writing an empty one, so the next load
        // gives null.
        if (string.IsNullOrEmpty(project.PrivateMemo))
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
        else
        {
            try
            {
                File.WriteAllText(fileName, project.PrivateMemo);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
        }
    }

    #endregion

    #region Data

    private string _rootFolder;

    #endregion
}
