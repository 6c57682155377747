/*
 * Filters a list of semantic names down to those the currently open project defines, for use in
 * report bindings. Convert checks each incoming name against the keys of the project's
 * SemanticNames and returns a new list in the input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using BuildingDesign.Project;

namespace BuildingDesign.Report
{
    public class DimensionSemanticsConverter : IValueConverter
    {
        public static readonly DimensionSemanticsConverter Instance = new DimensionSemanticsConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var semanticNames = value as IList<string>;
            if (semanticNames == null)
            {
                return null;
            }

            var projectViewModel = LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject();
            Project.Project project;
            // If there is no current project, or it is not a Project.Project, the result is null,
            // as it is for a non-list input.
            if ((project = projectViewModel as Project.Project) == null)
            {
                return null;
            }
            List<string> newSemanticNames = new List<string>();
            foreach(string n in semanticNames)
            {
                // Duplicates in the input are kept, since each entry is checked on its own.
                if (project.SemanticNames.ContainsKey(n))
                {
                    newSemanticNames.Add(n);
                }
            }
            return newSemanticNames;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
