using System.Windows;

// The styles of the plugin's controls and the resources named by a ComponentResourceKey of its types are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
