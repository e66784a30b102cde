using System.Windows;

// SimpleWindow and the other custom controls take their default style from Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
