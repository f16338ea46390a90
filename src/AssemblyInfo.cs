using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Allgemeine Informationen über eine Assembly werden über die folgenden 
// Attribute gesteuert. Ändern Sie diese Attributwerte, um die mit
// einer Assembly verknüpften Informationen zu ändern.

// Die Werte der Assemblyattribute überprüfen

[assembly: AssemblyTitle("WITSync")]
[assembly: AssemblyDescription("Releases: Sam Porter, Alex Reed, http://tfs-group.example/; Sept 24, 2015")]
[assembly: AssemblyCompany("Example User Group")]
[assembly: AssemblyProduct("VSO-TFS")]
[assembly: AssemblyCopyright("Copyright © TFS (TFS User Group 2014) and others. All rights reserved.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Durch Festlegen von ComVisible auf FALSE werden die Typen in dieser Assembly 
// für COM-Komponenten unsichtbar. Wenn Sie auf einen Typ in dieser Assembly von 
// COM zugreifen müssen, legen Sie das ComVisible-Attribut für diesen Typ auf "True" fest.

[assembly: ComVisible(false)]

[assembly: InternalsVisibleTo("WITSync.Tests")]

//Die folgende GUID bestimmt die ID der Typbibliothek, wenn dieses Projekt für COM verfügbar gemacht wird
[assembly: Guid("0d446841-c1d8-4f18-aeb2-cb97447a035a")]

// Versionsinformationen für eine Assembly bestehen aus den folgenden vier Werten:
//
//      Hauptversion
//      Nebenversion 
//      Buildnummer
//      Revision
//

[assembly: AssemblyVersion("1.1.0.1")]
[assembly: AssemblyFileVersion("1.1.0.1")]
