// The caller's part: builds a small project on the in-memory stand-in of the host, hands it
// to VersionUpgradeHelperClass, prints the five lists, runs the three upgrades and prints the
// lists again.
using System;
using System.Collections.Generic;
using InMemoryHost;
using UpgradeVersionManager;

// Builds a small project on the in-memory host: two old-vendor devices, an application with one
// direct library reference and one placeholder, and a project-level reference. It also installs
// the new-vendor replacement libraries and device descriptions. One helper over that project then
// prints its five lists, runs the two library upgrades, the placeholder upgrade and the device
// update, and prints the lists again.
var project = new InMemoryProject();
// AddApplication returns the library manager it creates under the new application, so
// `application` is that manager and items added to it belong to the application.
var application = project.AddApplication(project.AddDevice("PLC 100", "Ixvoto Evritor", "EtherCAT", "CAN"));
project.AddDevice("IO 8", "Ixvoto Evritor", "EtherCAT");
application.Add(new LibraryReference("Motion, 1.0 (Ixvoto Evritor)"));
application.Add(application.CreatePlaceholderLibManItem("Ixvoto_Common", "Common, 1.0 (Ixvoto Evritor)", -1));
project.ProjectLibraryManager.Add(new LibraryReference("Util, 1.0 (Ixvoto Evritor)"));
// Each replacement has to be installed first, because the host's LoadLibrary throws
// ArgumentException for a name it cannot find among the installed libraries.
project.InstallLibrary("Evritor", "Motion, 2.0 (Evritor)");
project.InstallLibrary("Evritor", "Common, 2.0 (Evritor)");
project.InstallLibrary("Evritor", "Util, 2.0 (Evritor)");
// These descriptions repeat the device names and connector interfaces under the new vendor, which
// is what UpdateDevices needs to match a device with a description.
project.AddDeviceDescription("PLC 100", "Evritor", "EtherCAT", "CAN");
project.AddDeviceDescription("IO 8", "Evritor", "EtherCAT");

var helper = new VersionUpgradeHelperClass(project);

void PrintLists(string heading)
{
    Console.WriteLine(heading);
    Print("Old libraries", helper.RetrieveListOfDirectlyReferencedLibraries());
    Print("Old placeholders", helper.RetrieveListOfPlaceholders());
    Print("New libraries", helper.RetrieveEvritorLibraries());
    Print("Old devices", helper.RetrieveOldDeviceDescriptors());
    Print("New device descriptions", helper.RetrieveAvailableEvritorDescriptors());
}

void Print(string name, IEnumerable<string> values)
{
    Console.WriteLine("  " + name + ": " + string.Join("; ", values));
}

PrintLists("Before the upgrade");
helper.UpgradeLibrary("Motion, 1.0 (Ixvoto Evritor)", "Motion, 2.0 (Evritor)");
helper.UpgradeLibrary("Util, 1.0 (Ixvoto Evritor)", "Util, 2.0 (Evritor)");
helper.UpgradePlaceholder("Common, 1.0 (Ixvoto Evritor)", "Common, 2.0 (Evritor)");
helper.UpdateDevices();
PrintLists("After the upgrade");
