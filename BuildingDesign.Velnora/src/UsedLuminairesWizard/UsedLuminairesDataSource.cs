using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using Version = System.Version;

namespace BuildingDesign.Velnora.UsedLuminairesWizard;

/// <summary>
/// Represents a data source for used luminaires, so that it can be used in a Table container at Report.
/// </summary>
public class UsedLuminairesDataSource : DataSource
{
    private Project.Project _project;

    public UsedLuminairesDataSource(Project.Project project)
    {
        // A null project is rejected here, so Query can rely on it.
        ValidationHelper.ValidateNonNullArgument(project, nameof(project));

        _project = project;
    }

    /// <inheritdoc />
    public override string Name => null;

    /// <inheritdoc />
    public override Version Version => new Version();

    /// <inheritdoc />
    public override IQueryable<T> Query<T>()
    {
        // Only Luminaire queries are served; any other element type throws rather than returning
        // an empty set.
        if (typeof(T) != typeof(Luminaire))
            throw new System.NotSupportedException();

        List<LuminaireData> usedLuminaires = LuminaireData.GetUsedLuminaires(_project, false, true);
        // A null list gives an empty query, never null.
        if (TypeHelper.IsNull(usedLuminaires))
            return Enumerable.Empty<T>().AsQueryable();

        // The list is copied into an array when Query is called, so later project changes are not
        // seen by this result. The cast holds because T is already known to be Luminaire.
        return usedLuminaires.Select(l => l.Luminaire).ToArray().AsQueryable() as IQueryable<T>;
    }

    /// <inheritdoc />
    protected override bool GetIsAvailable()
    {
        // Report may not be available at beforehand, therefore we should return true here.
        return true;
    }
}
