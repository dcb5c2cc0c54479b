/*
 * These tests build projects on the in-memory host, run one helper method on each and check the
 * result through the returned lists or the host's own objects. The first five tests cover the
 * listing methods and the last five cover the upgrade and device-update methods. Names and vendors
 * are chosen so that each test has items the method should pick up next to items it should skip.
 */
using System.Linq;
using InMemoryHost;
using UpgradeVersionManager;
using Xunit;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.LibManObject;

namespace UpgradeVersionManager.Tests
{
    public class VersionUpgradeHelperClassTests
    {
        /// <summary>
        /// Vendor of the old devices and libraries; "Evritor" stands for the new brand throughout.
        /// </summary>
        private const string OldCompany = "Ixvoto Evritor";

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test starts from an
        /// empty project.
        /// </summary>
        private readonly InMemoryProject project = new InMemoryProject();

        /// <summary>
        /// Each access builds a new helper over the same project, so reads after an upgrade see the
        /// project as it stands then.
        /// </summary>
        private VersionUpgradeHelperClass Helper => new VersionUpgradeHelperClass(project);

        /// <summary>
        /// Connectors is a non-generic IEnumerable, so Cast is needed before the interface names
        /// can be selected.
        /// </summary>
        private static string[] Interfaces(Device device) => device.Connectors.Cast<IConnector>().Select(connector => connector.Interface).ToArray();

        [Fact]
        public void ListsOldLibraryReferencesOfEveryManagerWithoutPlaceholders()
        {
            var application = project.AddApplication(project.AddDevice("PLC", OldCompany));
            application.Add(new LibraryReference("Motion, 1.0 (Ixvoto Evritor)"));
            application.Add(new LibraryReference("Motion, 2.0 (Evritor)"));
            application.Add(application.CreatePlaceholderLibManItem("Ixvoto Evritor Common", "Common, 1.0 (Ixvoto Evritor)", -1));
            project.ProjectLibraryManager.Add(new LibraryReference("Util, 1.0 (Ixvoto Evritor)"));

            // The expected list holds the old references from both the application and the
            // project-level manager. It leaves out the new Motion 2.0 and the placeholder, even
            // though the placeholder's default resolution names the old vendor. The result is
            // sorted because the test does not fix the order across managers.
            Assert.Equal(new[] { "Motion, 1.0 (Ixvoto Evritor)", "Util, 1.0 (Ixvoto Evritor)" }, Helper.RetrieveListOfDirectlyReferencedLibraries().OrderBy(name => name));
        }

        [Fact]
        public void ListsPlaceholdersByOldDefaultOrEffectiveResolution()
        {
            var manager = project.ProjectLibraryManager;
            project.InstallLibrary(OldCompany, "Io");
            project.InstallLibrary("Evritor", "Common, 2.0 (Evritor)");
            manager.Add(manager.CreatePlaceholderLibManItem("Ixvoto_Common", "Common, 1.0 (Ixvoto Evritor)", -1));
            manager.Add(manager.CreatePlaceholderLibManItem("Io", "Io", -1));
            manager.Add(manager.CreatePlaceholderLibManItem("Common", "Common, 2.0 (Evritor)", -1));
            manager.Add(manager.CreatePlaceholderLibManItem("Missing", "Missing", -1));
            manager.Add(new LibraryReference("Util, 1.0 (Ixvoto Evritor)"));

            // Trace: Ixvoto_Common is listed by its old default resolution. Io is listed because
            // its default resolves to an installed library whose company is the old vendor. Common
            // resolves to a new-brand library, and Missing resolves to nothing, so neither is
            // listed. Util is a plain reference, not a placeholder, so it is not listed either.
            Assert.Equal(new[] { "Common, 1.0 (Ixvoto Evritor)", "Io" }, Helper.RetrieveListOfPlaceholders());
        }

        [Fact]
        public void ListsOnlyNewBrandInstalledLibraries()
        {
            project.InstallLibrary(OldCompany, "Motion, 1.0 (Ixvoto Evritor)");
            project.InstallLibrary("Evritor", "Motion, 2.0 (Evritor)");
            project.InstallLibrary("Other", "Standard");

            // Only company "Evritor" counts, so the old-vendor and "Other" libraries drop out.
            Assert.Equal(new[] { "Motion, 2.0 (Evritor)" }, Helper.RetrieveEvritorLibraries());
        }

        [Fact]
        public void ListsDistinctOldDeviceNames()
        {
            project.AddApplication(project.AddDevice("PLC", OldCompany));
            project.AddDevice("PLC", OldCompany);
            project.AddDevice("IO", "Evritor");

            // "PLC" appears once although two old-vendor devices carry it. The application and
            // library manager nodes are not devices, and IO already has the new vendor.
            Assert.Equal(new[] { "PLC" }, Helper.RetrieveOldDeviceDescriptors());
        }

        [Fact]
        public void ListsDistinctNewBrandDeviceDescriptions()
        {
            project.AddDeviceDescription("PLC", "Evritor", "A");
            project.AddDeviceDescription("PLC", "Evritor", "B");
            project.AddDeviceDescription("IO", OldCompany);

            // Two new-brand descriptions named PLC with different interfaces give one entry, and
            // the old-vendor IO description is left out.
            Assert.Equal(new[] { "PLC" }, Helper.RetrieveAvailableEvritorDescriptors());
        }

        [Fact]
        public void UpgradeLibraryLoadsReplacementIntoOwningApplicationOrProject()
        {
            project.InstallLibrary("Evritor", "Motion, 2.0 (Evritor)");
            var application = project.AddApplication(project.AddDevice("PLC", OldCompany));
            application.Add(new LibraryReference("Motion, 1.0 (Ixvoto Evritor)"));
            project.ProjectLibraryManager.Add(new LibraryReference("Motion, 1.0 (Ixvoto Evritor)"));

            Helper.UpgradeLibrary("Motion, 1.0 (Ixvoto Evritor)", "Motion, 2.0 (Evritor)");

            // Assert.Single shows that each manager lost its old reference and gained exactly one
            // new one, so the application's copy stays under the application and the project's
            // copy stays at project level.
            Assert.Equal("Motion, 2.0 (Evritor)", Assert.Single(application.GetAllLibraries(false)).Name);
            Assert.Equal("Motion, 2.0 (Evritor)", Assert.Single(project.ProjectLibraryManager.GetAllLibraries(false)).Name);
        }

        [Fact]
        public void UpgradePlaceholderReplacesVendorNamedPlaceholder()
        {
            project.InstallLibrary("Evritor", "Common, 2.0 (Evritor)");
            var application = project.AddApplication(project.AddDevice("PLC", OldCompany));
            application.Add(application.CreatePlaceholderLibManItem("Ixvoto_Common", "Common, 1.0 (Ixvoto Evritor)", -1));
            // A null default resolution resolves to no installed library, so this placeholder must
            // not show up in the list checked below and must not stop the upgrade.
            project.ProjectLibraryManager.Add(project.ProjectLibraryManager.CreatePlaceholderLibManItem("Ixvoto_Io", null, -1));

            Helper.UpgradePlaceholder("Common, 1.0 (Ixvoto Evritor)", "Common, 2.0 (Evritor)");

            var placeholder = (IPlaceholderLibManItem)Assert.Single(application.GetAllLibraries(false));
            // The expected name is the old one without its "Ixvoto_" prefix, and the one remaining
            // item shows the old placeholder was removed.
            Assert.Equal("Common", placeholder.Name);
            Assert.Equal("Common, 2.0 (Evritor)", placeholder.DefaultResolution);
            Assert.Empty(Helper.RetrieveListOfPlaceholders());
        }

        [Fact]
        public void UpgradePlaceholderRedirectsWhenNoPlaceholderIsVendorNamed()
        {
            project.InstallLibrary("Evritor", "Common, 2.0 (Evritor)");
            var manager = project.ProjectLibraryManager;
            manager.Add(manager.CreatePlaceholderLibManItem("Common", "Common, 1.0 (Ixvoto Evritor)", -1));

            // Here the first argument is the placeholder's name. No placeholder name carries the
            // old vendor, so the single item is kept, and the test expects it to resolve through a
            // redirect. Trace: Resolve finds the redirect for "Common" and looks up "Common, 2.0
            // (Evritor)", which is installed.
            Helper.UpgradePlaceholder("Common", "Common, 2.0 (Evritor)");

            var placeholder = (IPlaceholderLibManItem)Assert.Single(manager.GetAllLibraries(false));
            Assert.Equal("Common, 2.0 (Evritor)", placeholder.EffectiveResolution.DisplayName);
        }

        [Fact]
        public void UpdateDevicesReplacesOldDeviceWithNewDescription()
        {
            var device = project.AddDevice("PLC", OldCompany, "A");
            project.AddDeviceDescription("PLC", "Evritor", "A");

            Helper.UpdateDevices();

            // The host's ReplaceDevice overwrites DeviceInfo on the same Device object, so the
            // reference held here sees the new vendor.
            Assert.Equal("Evritor", device.DeviceInfo.Vendor);
            Assert.Empty(Helper.RetrieveOldDeviceDescriptors());
        }

        [Fact]
        public void UpdateDevicesTellsSameNameDescriptionsApartByInterfacesAndSkipsUnmatched()
        {
            var unmatched = project.AddDevice("IO", OldCompany, "X");
            var device = project.AddDevice("PLC", OldCompany, "A", "B");
            project.AddDeviceDescription("IO", "Evritor", "Y");
            project.AddDeviceDescription("IO", "Evritor", "Z");
            project.AddDeviceDescription("PLC", OldCompany, "A", "B");
            // Same name and the same letters as the device, but with an extra A.
            project.AddDeviceDescription("PLC", "Evritor", "A", "A", "B");
            project.AddDeviceDescription("PLC", "Evritor", "B", "A");

            Helper.UpdateDevices();

            // IO's interface X matches neither Y nor Z, so that device keeps its old data and
            // stays in the old-device list.
            Assert.Equal(new[] { "X" }, Interfaces(unmatched));
            // The result B, A is the last description's order. Neither the device's own A, B nor
            // the A, A, B description ends up on the device, and the old-vendor PLC description is
            // not used.
            Assert.Equal(new[] { "B", "A" }, Interfaces(device));
            Assert.Equal(new[] { "IO" }, Helper.RetrieveOldDeviceDescriptors());
        }

        [Fact]
        public void DeviceJobsDoNothingWithoutDeviceTree()
        {
            // Without a device tree, DevicesNavigatorControl is null. The test expects
            // UpdateDevices to run without throwing, the old-device list to stay empty and the
            // device to keep its old vendor.
            var noTree = new InMemoryProject(false);
            var device = noTree.AddDevice("PLC", OldCompany);
            noTree.AddDeviceDescription("PLC", "Evritor");
            var helper = new VersionUpgradeHelperClass(noTree);

            helper.UpdateDevices();

            Assert.Empty(helper.RetrieveOldDeviceDescriptors());
            Assert.Equal(OldCompany, device.DeviceInfo.Vendor);
        }
    }
}
