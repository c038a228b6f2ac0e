using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("QuavoRa4Act Import Tool")]
[assembly: AssemblyDescription("Utility to manage scheduled background tasks such as importing emails, opening and processing Excel files or other supporting functions.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Vendor")]
[assembly: AssemblyProduct("QuavoRa4Act")]
[assembly: AssemblyCopyright("Copyright © 2021 Example Vendor")]
[assembly: AssemblyTrademark("QuavoRa4Act®")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("b2f225fb-1245-43bf-abf7-3f933d2b7215")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("18.0.0.95")]
[assembly: AssemblyFileVersion("20.7.18.95")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("IxviVex.Tests")]
