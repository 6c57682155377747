using System.Windows;

// The files of this assembly name the SI units by their namespace (SI.Base.Meter).
global using SI = LorsaRa.Common.Qualities.SI;

// The styles of the controls of this assembly are in its Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
