/*
 * Reads and rewrites a CODESYS project through the ICodesysHook given at construction. The
 * retrieval methods list the project's library references, placeholder resolutions and device
 * names tied to the Ixvoto name. They also list the Evritor libraries and device descriptions that
 * can replace them. The upgrade methods then swap library references, replace or redirect
 * placeholders and replace device nodes. Library managers are found by scanning every project
 * object for ILibManObject types, and that query reruns each time it is enumerated. Each edit
 * opens an object for writing with GetObject(guid, true) and ends with CommitAndReleaseObject on
 * the same meta object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodesysHook;
using UpgradeVersionManager.Properties;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.LibManObject;

namespace UpgradeVersionManager
{
    /// <summary>
    /// Holds no state beyond the hook, so every method reads the current project afresh.
    /// </summary>
    public class VersionUpgradeHelperClass
    {
        /// <summary>
        /// Matched as a plain, case-sensitive substring against library names, placeholder names,
        /// companies and device vendors. Its length plus one also sets how many characters are cut
        /// from placeholder names.
        /// </summary>
        private const string IxvotoName = "Ixvoto";

        #region Setup for class
        /// <summary>
        /// When this object is constructed a reference to the Codesys Interface is required to allow the class to talk to codesys
        /// </summary>
        public VersionUpgradeHelperClass(ICodesysHook codesysHook)
        {
            codesysInterface = codesysHook;
        }

        private readonly ICodesysHook codesysInterface;

        /// <summary>
        /// Enumerates all the library managers in the application
        /// </summary>
        private IEnumerable<ILibManObject> LibraryManagers
        {
            get
            {
                // Walks every object guid, reads only its meta stub to test the type, and loads
                // just the library managers, read-only (false). The query is deferred, so each
                // caller's enumeration scans the project again and sees its current state.
                return (from guid in codesysInterface.GetAllObjects()
                        select codesysInterface.GetMetaObjectStub(guid)
                            into stub
                            where typeof(ILibManObject).IsAssignableFrom(stub.ObjectType)
                      select codesysInterface.GetObject(stub.ObjectGuid, false).Object).Cast<ILibManObject>();
            }
        }
        #endregion

        #region Retrieve libraries for backing store values

        public IEnumerable<string> RetrieveListOfDirectlyReferencedLibraries()
        {
            var libMans = LibraryManagers;
            // Distinct works on the library items, so names are deduplicated only as far as item
            // equality goes.
            var libs = (from libMan in libMans
                        from lib in libMan.GetAllLibraries(false)
                        select lib).Distinct();
            // Keeps only real library references, not placeholders, whose Name contains the
            // configured resource text.
            return from lib in libs where !(lib is IPlaceholderLibManItem) select lib.Name into name where name.Contains(Resources.IxvotoEvritorName) select name;
        }

        public IEnumerable<string> RetrieveListOfPlaceholders()
        {
            // The managers are read into a list once, so the nested query below does not rescan
            // the project for each step.
            var libMans = LibraryManagers.ToList();
            // The && binds tighter than ||, so an item is kept if its default resolution contains
            // the text or its effective resolution's company does. The value yielded is
            // DefaultResolution, which can be null when only the second test matched.
            var placeholders = (from placeholder in (from libMan in libMans
                                                     from lib in libMan.GetAllLibraries(false)
                                                     select lib).Distinct()
                                                     let ph = placeholder as IPlaceholderLibManItem
                                where ph != null
                                     where ph.DefaultResolution != null && ph.DefaultResolution.Contains(Resources.IxvotoEvritorName) || ph.EffectiveResolution != null && ph.EffectiveResolution.Company.Contains(Resources.IxvotoEvritorName)
                                select ph.DefaultResolution).ToList();
            return placeholders;
        }

        public IEnumerable<string> RetrieveEvritorLibraries()
        {
            // This manager is created by the hook rather than taken from the project, and its
            // GetAllLibraries(true) supplies the candidate replacement libraries.
            var libraryManager = codesysInterface.CreateLibraryManager();

            var installedLibraries = libraryManager.GetAllLibraries(true);

            // Keeps libraries whose company contains the Evritor resource text but not Ixvoto, and
            // yields DisplayName, not Name.
            var libraries = from lib in installedLibraries where lib.Company.Contains(Resources.EvritorName) && !lib.Company.Contains(IxvotoName) select lib.DisplayName;

            return libraries;
        }
        #endregion

        #region Retrieve Device Descriptors for backing store values
        public IEnumerable<string> RetrieveOldDeviceDescriptors()
        {
            try
            {
                // The try covers only building the query. AllSVNodes is read here, so a null
                // DevicesNavigatorControl is caught, but the where and select clauses run later,
                // when the caller enumerates the result.
                var result = (from node in
                                  from node in codesysInterface.DevicesNavigatorControl.AllSVNodes
                                  where typeof(IDeviceObject).IsAssignableFrom(node.GetMetaObjectStub().ObjectType)
                                    where ((IDeviceObject)node.GetObjectToRead().Object).DeviceInfo.Vendor.Contains(IxvotoName)
                              select node
                              select ((IDeviceObject)node.GetObjectToRead().Object).DeviceInfo.Name).Distinct();
                return result;
            }
            catch (NullReferenceException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Lists the distinct names of repository device descriptions filed under the Evritor
        /// vendor, as a list built at once.
        /// </summary>
        public IEnumerable<string> RetrieveAvailableEvritorDescriptors()
        {
            var deviceRepository = codesysInterface.DeviceRepository;
            var devices = deviceRepository.GetAllDevices();
            var deviceCollection = devices.GetDevicesOfVendor(Resources.EvritorName);

            var values = (from IDeviceDescription deviceDescription in deviceCollection select deviceDescription.DeviceInfo.Name).Distinct().ToList();

            return values;
        }
        #endregion

        #region Upgrade Legacy Data

        /// <summary>
        /// Each library whose Name equals oldLibraryName exactly is removed from its manager. The
        /// new library is then loaded into the application that owns that manager, or at project
        /// level when no application is found.
        /// </summary>
        public void UpgradeLibrary(string oldLibraryName, string newLibraryName)
        {
            foreach (var libMan in LibraryManagers)
            {
                var libs = from lib in libMan.GetAllLibraries(false) where lib.Name == oldLibraryName select lib;
                foreach (var lib in libs)
                {
                    libMan.Remove(lib);
                    AddLibraryToApplication(newLibraryName, libMan.MetaObject.ObjectGuid);
                }   
            }
        }

        /// <summary>
        /// Takes one of two paths. Ixvoto placeholders whose default resolution mentions
        /// oldPlaceholder are replaced with new items. Otherwise any placeholder whose name
        /// contains oldPlaceholder has its resolution redirected in each manager that holds it.
        /// </summary>
        public void UpgradePlaceholder(string oldPlaceholder, string newPlaceholder)
        {
            var placeholders = from placeholder in
                                   (from libMan in LibraryManagers from lib in libMan.GetAllLibraries(false) select lib).Distinct()
                               let ph = placeholder as IPlaceholderLibManItem where ph != null select ph;

            // Only placeholders whose own name contains Ixvoto are taken on this path. The replace
            // step later cuts that name out of them.
            var placeholderList = placeholders.Where(ph => ph.Name.Contains(IxvotoName)).ToList();
            // A placeholder with no default resolution is passed over, as Contains on a null
            // default resolution throws.
            placeholderList = placeholderList.Where(libItem => libItem.DefaultResolution != null && libItem.DefaultResolution.Contains(oldPlaceholder)).ToList();
            if (placeholderList.Count > 0)
            {
                // Placeholder is directly referenced in a library somewhere
                RemoveAndReplacePlaceholder(placeholderList, newPlaceholder);
            }
            else {
                // Repeats the LibraryManagers scan but keeps the objects untyped, so OfType can
                // pick the ILibManObject5 managers that support redirection.
                var libraryManagerModules =
                    from guid in codesysInterface.GetAllObjects()
                    select codesysInterface.GetMetaObjectStub(guid)
                        into stub
                        where typeof(ILibManObject).IsAssignableFrom(stub.ObjectType)
                        select codesysInterface.GetObject(stub.ObjectGuid, false).Object;

                // Manager objects that do not implement ILibManObject5 are passed over.
                foreach (ILibManObject5 libraryManager in libraryManagerModules.OfType<ILibManObject5>())
                {
                    var placeholderReferences = libraryManager.GetAllLibraries(false).OfType<IPlaceholderLibManItem>();

                    // On this path the match is on the placeholder name, not on its default
                    // resolution.
                    List<IPlaceholderLibManItem> matchingPlaceholders = placeholderReferences.Where(lib => lib.Name.Contains(oldPlaceholder)).ToList();
                    if (matchingPlaceholders.Count <= 0) continue;
                    // Redirects once per manager that has a match, keyed by oldPlaceholder as
                    // given.
                    RedirectPlaceholderResolution(oldPlaceholder, newPlaceholder, libraryManager.MetaObject.ObjectGuid);
                }
            }
        }

        /// <summary>
        /// Replaces each Ixvoto device node in the device tree with the Evritor description of the
        /// same name. When several descriptions share the name, the one with the same set of
        /// connector interfaces is used.
        /// </summary>
        public void UpdateDevices()
        {
            // Candidates are read from the repository before the tree check, and they exclude
            // vendors that also contain Ixvoto.
            List<IDeviceDescription> newDevices = (from IDeviceDescription dev in codesysInterface.DeviceRepository.GetAllDevices() where dev.DeviceInfo.Vendor.Contains(Resources.EvritorName) && !dev.DeviceInfo.Vendor.Contains(IxvotoName) select dev).ToList();

            // With no device tree open there are no nodes to replace.
            if (codesysInterface.DevicesNavigatorControl == null)
            {
                return;
            }

            var nodes = from node in
                            from node in codesysInterface.DevicesNavigatorControl.AllSVNodes
                            where typeof(IDeviceObject).IsAssignableFrom(node.GetMetaObjectStub().ObjectType)
                            where ((IDeviceObject)node.GetObjectToRead().Object).DeviceInfo.Vendor.Contains(IxvotoName)
                        select node
                        select node;

            foreach (var node in nodes)
            {
                // Candidates must match the node's device name exactly. A node with no candidate
                // is skipped.
                List<IDeviceDescription> devices = newDevices.Where(dev => dev.DeviceInfo.Name == ((IDeviceObject)node.GetObjectToRead().Object).DeviceInfo.Name).ToList();
                if (devices.Count <= 0)
                {
                    continue;
                }

                IDeviceDescription device;
                if (devices.Count == 1)
                {
                    device = devices[0];
                }
                else
                {
                    // Interfaces are compared as sorted sequences, so order does not matter but
                    // counts do. Node interfaces [B, A] match a description with [A, B], but not
                    // one with [A, A, B].
                    List<string> nodeInterfaces = ((IDeviceObject)node.GetObjectToRead().Object).Connectors.Cast<IConnector>().Select(connector => connector.Interface).ToList();
                    // Takes the first description in repository order whose interfaces match, or
                    // null if none do.
                    device = (from deviceDescriptor in
                                  from deviceDescription in devices
                                  select new { deviceDescription, deviceInterfaces = from conn in deviceDescription.Connectors.Cast<IConnector>() select conn.Interface }
                              where nodeInterfaces.OrderBy(t => t).SequenceEqual(deviceDescriptor.deviceInterfaces.OrderBy(t => t))
                              select deviceDescriptor.deviceDescription).FirstOrDefault();
                }

                if (device == null)
                {
                    // With no exact interface match, this node is left as it is. Later nodes are
                    // still replaced.
                    continue;
                }
                // Hands the chosen description's identification and the node's guid to the hook,
                // which performs the swap.
                codesysInterface.ReplaceDevice(device.DeviceIdentification, node.ObjectGuid);
            }
        }

        #region Replace placeholder

        /// <summary>
        /// Pairs each placeholder with every library manager whose library list contains it, runs
        /// the replacement per pair, and then checks resolutions.
        /// </summary>
        private void RemoveAndReplacePlaceholder(List<IPlaceholderLibManItem> placeholders, string newResolution)
        {
            var placeholdersInManagers = from placeholderAndLibraryManagers in
                                          from placeholder in placeholders
                                          select new
                                          {
                                              placeholder,
                                              libraryManagerList =
                                          from libManager in LibraryManagers
                                              where libManager.GetAllLibraries(false).Contains(placeholder)
                                              select libManager
                                          }
                                      from libraryManager in placeholderAndLibraryManagers.libraryManagerList
                                      select new { libraryManager, placeholderAndLibraryManagers.placeholder };

            // This query is deferred, so the replacements happen when ToList forces it below, and
            // only then. Each yielded placeholder marks a manager that could not be edited as
            // ILibManObject3.
            var placeholdersNotReplaced = from placeholderInManager in placeholdersInManagers
                                          where ReplacePlaceholderWithNewPlaceholder(newResolution, placeholderInManager.libraryManager, placeholderInManager.placeholder)
                                          select placeholderInManager.placeholder;

            // Nothing was replaced by the results
            if (placeholdersNotReplaced.ToList().Count > 0) return;

            // Reached only when every paired manager was edited. It redirects any renamed
            // placeholder that still has no effective resolution.
            CheckResolutionIsCorrect(placeholders, newResolution);
        }

        /// <summary>
        /// Returns true when the manager is not an ILibManObject3 and nothing was changed. Returns
        /// false after the matching placeholders are swapped.
        /// </summary>
        private bool ReplacePlaceholderWithNewPlaceholder(string newPlaceholderResolution, IObject libraryManager, ILibManItem placeholder)
        {
            // Opened for writing (true), so every return path below must commit and release this
            // meta object.
            IMetaObject metaObject = codesysInterface.GetObject(libraryManager.MetaObject.ObjectGuid, true);
            var libraryManagerObject = metaObject.Object as ILibManObject3;

            if (libraryManagerObject == null)
            {
                codesysInterface.CommitAndReleaseObject(metaObject);
                return true;
            }

            // Placeholder names can begin with '#', and it is stripped before matching and
            // cutting.
            string placeholderName = placeholder.Name.TrimStart('#');
            // Find all placeholders similar to one passed into the library
            var referencedLibraries = libraryManagerObject.GetAllLibraries(false).OfType<IPlaceholderLibManItem>().Where(
                    lib => lib.Name.Contains(placeholderName)).ToList();
            foreach (var placeholderLibrary in referencedLibraries)
            {
                libraryManagerObject.Remove(placeholderLibrary);
                // Worked example: "#Ixvoto_Foo" becomes "Ixvoto_Foo", IndexOf gives 0, and
                // Remove(0, 7) leaves "Foo".
                int startIndexValue = placeholderName.IndexOf(IxvotoName, StringComparison.Ordinal);
                // Removes the vendor name where it starts and one more character, so a trailing
                // separator such as an underscore goes with it. If
                // the name is absent, IndexOf returns -1 and Remove throws. After the first loop
                // pass the name is already gone, so a second matching placeholder hits that case.
                placeholderName = placeholderName.Remove(startIndexValue, IxvotoName.Length + 1);
                // The replacement takes the shortened name and the new resolution.
                var replacementPlaceholder = libraryManagerObject.CreatePlaceholderLibManItem(placeholderName, newPlaceholderResolution, -1);
                libraryManagerObject.Add(replacementPlaceholder);
            }
            // Commits every removal and addition made above in one step.
            codesysInterface.CommitAndReleaseObject(metaObject);
            return false;
        }

        /// <summary>
        /// Goes over the original placeholders again after replacement. In each manager, the first
        /// placeholder matching the shortened name that has no effective resolution gets a
        /// redirection to newResolution.
        /// </summary>
        private void CheckResolutionIsCorrect(IEnumerable<IPlaceholderLibManItem> placeholders, string newResolution)
        {
            foreach (var placeholder in placeholders)
            {
                string placeholderName = placeholder.Name.TrimStart('#');
                int startIndexValue = placeholderName.IndexOf(IxvotoName, StringComparison.Ordinal);
                // Same cut as in the replace step: the vendor name plus one
                // following character. A placeholder whose name lacks the vendor name makes
                // IndexOf return -1 and Remove throw.
                placeholderName = placeholderName.Remove(startIndexValue, IxvotoName.Length + 1);

                // Keeps managers holding at least one placeholder whose name contains the
                // shortened name.
                var libraryManagers = from libManager in LibraryManagers
                                      where !(from place in libManager.GetAllLibraries(false).OfType<IPlaceholderLibManItem>()
                                              where place.Name.Contains(placeholderName)
                                              select place).Count().Equals(0)
                                      select libManager;

                // Only the first matching placeholder per manager is tested. A manager qualifies
                // when that one has a null EffectiveResolution.
                var managersWithUnresolvedPlaceholder = from librariesWithPlaceholder in
                                                        from libraryManager in libraryManagers
                                                        let placeholderLibManItem = (from libPlace in libraryManager.GetAllLibraries(false).OfType<IPlaceholderLibManItem>()
                                                                                     where libPlace.Name.Contains(placeholderName)
                                                                                     select libPlace).FirstOrDefault()
                                                        select new { libraryManager, placeholder = placeholderLibManItem }
                                                    where librariesWithPlaceholder.placeholder != null && librariesWithPlaceholder.placeholder.EffectiveResolution == null
                                                    select librariesWithPlaceholder.libraryManager.MetaObject.ObjectGuid;

                foreach (var identifier in managersWithUnresolvedPlaceholder)
                {
                    RedirectPlaceholderResolution(placeholderName, newResolution, identifier);
                }
            }
        }

        /// <summary>
        /// Opens the manager by guid for writing and, if it is an ILibManObject5, sets a
        /// redirection from placeholderName to newResolution.
        /// </summary>
        private void RedirectPlaceholderResolution(string placeholderName, string newResolution, Guid identifier)
        {
            IMetaObject metaObject = codesysInterface.GetObject(identifier, true);
            var libManager = metaObject.Object as ILibManObject5;

            if (libManager == null)
            {
                // The object opened for writing is still committed and released so it is not left locked.
                codesysInterface.CommitAndReleaseObject(metaObject);
                return;
            }

            var referencedLibraries = libManager.GetAllLibraries(false).OfType<IPlaceholderLibManItem>().Where(
                    lib => lib.Name.Contains(placeholderName)).ToList();
            // The redirection is set once for each placeholder whose name contains
            // placeholderName, each time with the same arguments. With no match nothing is set,
            // and the object is still committed.
            for (int i = 0; i < referencedLibraries.Count; i++)
            {
                libManager.PlaceholderRedirection.SetRedirectedPlaceholderResolution(placeholderName, newResolution);
            }
            codesysInterface.CommitAndReleaseObject(metaObject);
        }

        #endregion

        #region Library loading

        /// <summary>
        /// Loads the library with Guid.Empty as the target, against the primary project. If the
        /// loader is not an ILibraryLoader6, it returns without loading.
        /// </summary>
        private void AddLibraryToManagerWithNoApplication(string libraryName)
        {
            var libraryLoader = codesysInterface.LibraryLoader as ILibraryLoader6;

            if (libraryLoader == null)
            {
                return;
            }

            libraryLoader.LoadLibrary(libraryName, codesysInterface.PrimaryProjectHandle, Guid.Empty, false);
        }

        private void AddLibraryToApplication(string libraryName, Guid libraryManagerId)
        {
            // Resolves which application owns the manager, because the loader takes an application
            // guid as its target.
            var newApplicationObjectId = FindApplicationGuid(libraryManagerId);

            // A manager outside any application, or an absent device tree, falls back to loading
            // at project level.
            if (newApplicationObjectId == Guid.Empty)
            {
                AddLibraryToManagerWithNoApplication(libraryName);
                return;
            }

            var libraryLoader = codesysInterface.LibraryLoader as ILibraryLoader6;

            if (libraryLoader == null)
            {
                return;
            }

            libraryLoader.LoadLibrary(libraryName, codesysInterface.PrimaryProjectHandle, newApplicationObjectId, false);
        }

        /// <summary>
        /// Finds the tree node for the manager and climbs its parents until a node whose type is an
        /// application object. It returns Guid.Empty when there is no tree, no node, or the parent
        /// chain ends without an application.
        /// </summary>
        private Guid FindApplicationGuid(Guid libraryManagerId)
        {
            var tree = codesysInterface.DevicesNavigatorControl;
            if (tree == null) return Guid.Empty;
            var node = tree.AllSVNodes.FirstOrDefault(treeNode => treeNode.ObjectGuid == libraryManagerId);
            while (node != null && !typeof(IApplicationObject).IsAssignableFrom(node.ObjectType))
            {
                node = node.Parent;
            }
            return node != null ? node.ObjectGuid : Guid.Empty;
        }

        #endregion

        #endregion
    }
}
