/*
 * One-way converter that turns a semantic string into the current project's name for it.
 */
using LorsaRa.Common;
using System;
using System.Globalization;
using System.Windows.Data;

namespace BuildingDesign.Report
	{
	/// <summary>
	/// Conver semantic to a code and name representing it
	/// </summary>
	public class SemanticToNameConverter : IValueConverter
		{
		/// <summary>
		/// Instance
		/// </summary>
		public static readonly SemanticToNameConverter Instance = new();
		public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
			{
			var semantic = value as string;

			// Null or non-string input gives null.
			if (semantic is null)
				return null;

			// Get the project
			var project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;

			// With no current project of this type, the raw semantic is shown instead.
			if (project is null)
				return semantic;

			return project.GetSemanticName(semantic);
			}

		public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
			{
			// Bindings using this converter must be one-way.
			throw new NotSupportedException();
			}
		}
	}
