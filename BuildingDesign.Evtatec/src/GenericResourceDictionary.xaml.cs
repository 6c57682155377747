/*
 * Code-behind for a resource dictionary, with only a default constructor.
 */
using System.Windows;

namespace BuildingDesign.Evtatec;

public partial class GenericResourceDictionary : ResourceDictionary
{
    public GenericResourceDictionary() { }
}
