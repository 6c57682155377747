/*
 * Keeps a process-wide registry of menu groups, each with an id, sort index, name and optional
 * description. Groups can only be created through RegisterMenuGroup, which appends to a shared
 * static list. The static lookups search that list by id or by name.
 */
using LorsaRa.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Project
{
  public class MenuGroup : NameDescription, IId<string>, IEquatable<IId<string>>
  {
    /// <summary>
    /// These ids are only constants: lookups for them find nothing until RegisterMenuGroup has been
    /// called with the same id.
    /// </summary>
    public static readonly string FileGroupId = "File";
    public static readonly string EditGroupId = "Edit";
    public static readonly string CameraGroupId = "Camera";
    public static readonly string ManipulationGroupId = "Manipulation";
    public static readonly string BuildingGroupId = "Building";
    public static readonly string OpeningGroupId = "Opening";
    public static readonly string GeneralObjectsGroupId = "GeneralObjects";
    public static readonly string WorkPlanesGroupId = "WorkPlanes";

    private int _sortIndex;
    private string _id;

    private static IList<MenuGroup> _allMenuGroups = new List<MenuGroup>();

    private MenuGroup(int sortIndex, string id, string name, string description = null)
      : base(name, description)
    {
      _sortIndex = sortIndex;
      _id = id;
    }

    public int SortIndex
    {
      get { return _sortIndex; }
    }

    public string Id
    {
      get { return _id; }
    }

    #region implement IEquatable<IId<string>>

    /// <summary>
    /// Equality is by Id alone, so groups with the same id but different names or sort indexes
    /// compare equal.
    /// </summary>
    public bool Equals(IId<string> other)
    {
      return other.Id == _id;
    }
    #endregion

    public static IEnumerable<MenuGroup> AllMenuGroups
    {
      get { return _allMenuGroups; }
    }

    public static void RegisterMenuGroup(int sortIndex, string id, string name, string description = null)
    {
      // A repeated id is ignored, so the first registration's sort index, name and description
      // win.
      if (_allMenuGroups.Any(g => g.Id == id))
      {
        return;
      }

      _allMenuGroups.Add(new MenuGroup(sortIndex, id, name, description));
    }

    public static int GetSortIndex(string id)
    {
      var menuGroup = _allMenuGroups.FirstOrDefault(item => item.Id == id);
      // An unknown id yields int.MaxValue, so items in unregistered groups sort after every
      // registered group.
      return TypeHelper.IsNull(menuGroup) ? int.MaxValue : menuGroup.SortIndex;
    }

    public static int GetSortIndexFromName(string name)
    {
      // When several groups share a name, the earliest registered one is used.
      var menuGroup = _allMenuGroups.FirstOrDefault(item => item.Name == name);
      return TypeHelper.IsNull(menuGroup) ? int.MaxValue : menuGroup.SortIndex;
    }

    public static string GetName(string id)
    {
      var menuGroup = _allMenuGroups.FirstOrDefault(item => item.Id == id);
      return TypeHelper.IsNull(menuGroup) ? null : menuGroup.Name;
    }
  }
}
