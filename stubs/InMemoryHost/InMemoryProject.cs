// Stand-in of the host automation IDE, not the IDE itself: a plain in-memory project that
// implements ICodesysHook and the SDK interfaces of stubs/HostSdk and does the work on its own
// data. Objects are edited in place, so committing and releasing them changes nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CodesysHook;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.LibManObject;

namespace InMemoryHost
{
    public class InMemoryProject : ICodesysHook, INavigatorControl, IDeviceRepository, IDeviceDescriptionCollection, ILibraryManager, ILibraryLoader6
    {
        private readonly Dictionary<Guid, ProjectObject> objects = new Dictionary<Guid, ProjectObject>();
        private readonly List<ISVNode> tree = new List<ISVNode>();
        private readonly List<DeviceDescription> descriptions = new List<DeviceDescription>();
        private readonly List<InstalledLibrary> installedLibraries = new List<InstalledLibrary>();
        private readonly bool hasDeviceTree;

        public InMemoryProject(bool hasDeviceTree = true)
        {
            this.hasDeviceTree = hasDeviceTree;
            ProjectLibraryManager = new LibraryManager(this);
            objects.Add(ProjectLibraryManager.ObjectGuid, ProjectLibraryManager);
        }

        /// <summary>
        /// The library manager at project level, outside the device tree
        /// </summary>
        public LibraryManager ProjectLibraryManager { get; }

        #region Setup

        public Device AddDevice(string name, string vendor, params string[] interfaces)
        {
            return AddToTree(new Device { DeviceInfo = new DeviceInfo(name, vendor), Connectors = Connectors(interfaces) }, null);
        }

        /// <summary>
        /// Adds an application under the device and a library manager under the application
        /// </summary>
        public LibraryManager AddApplication(Device device)
        {
            return AddToTree(new LibraryManager(this), AddToTree(new Application(), device));
        }

        public void AddDeviceDescription(string name, string vendor, params string[] interfaces)
        {
            descriptions.Add(new DeviceDescription(new DeviceInfo(name, vendor), Connectors(interfaces)));
        }

        public void InstallLibrary(string company, string displayName)
        {
            installedLibraries.Add(new InstalledLibrary(company, displayName));
        }

        private T AddToTree<T>(T item, ProjectObject parent) where T : ProjectObject
        {
            objects.Add(item.ObjectGuid, item);
            item.Parent = parent;
            tree.Add(item);
            return item;
        }

        private static List<Connector> Connectors(string[] interfaces)
        {
            return interfaces.Select(name => new Connector(name)).ToList();
        }

        internal IInstalledLibrary FindInstalledLibrary(string displayName)
        {
            return installedLibraries.FirstOrDefault(lib => lib.DisplayName == displayName);
        }

        #endregion

        #region ICodesysHook

        public Guid[] GetAllObjects() => objects.Keys.ToArray();

        public IMetaObjectStub GetMetaObjectStub(Guid objectGuid) => objects[objectGuid];

        public IMetaObject GetObject(Guid objectGuid, bool toModify) => objects[objectGuid];

        public void CommitAndReleaseObject(IMetaObject metaObject)
        {
        }

        public ILibraryManager CreateLibraryManager() => this;

        public INavigatorControl DevicesNavigatorControl => hasDeviceTree ? this : null;

        public IDeviceRepository DeviceRepository => this;

        public void ReplaceDevice(IDeviceIdentification deviceIdentification, Guid objectGuid)
        {
            var description = descriptions.First(desc => desc.DeviceIdentification == deviceIdentification);
            var device = (Device)objects[objectGuid];
            device.DeviceInfo = description.DeviceInfo;
            device.Connectors = description.Connectors;
        }

        public ILibraryLoader LibraryLoader => this;

        public int PrimaryProjectHandle => 0;

        #endregion

        public IEnumerable<ISVNode> AllSVNodes => tree;

        public IDeviceDescriptionCollection GetAllDevices() => this;

        public IEnumerable<IDeviceDescription> GetDevicesOfVendor(string vendor) => descriptions.Where(desc => desc.DeviceInfo.Vendor == vendor);

        public IEnumerator<IDeviceDescription> GetEnumerator() => descriptions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IInstalledLibrary[] GetAllLibraries(bool all) => installedLibraries.ToArray();

        /// <summary>
        /// Adds a reference to the installed library to the manager under the application, or to
        /// the project-level manager for Guid.Empty
        /// </summary>
        public void LoadLibrary(string libraryName, int projectHandle, Guid applicationGuid, bool flag)
        {
            if (FindInstalledLibrary(libraryName) == null)
            {
                throw new ArgumentException("Library is not installed: " + libraryName);
            }
            var manager = applicationGuid == Guid.Empty ? ProjectLibraryManager
                : tree.OfType<LibraryManager>().Single(libMan => libMan.Parent.ObjectGuid == applicationGuid);
            manager.Add(new LibraryReference(libraryName));
        }
    }

    public abstract class ProjectObject : IObject, IMetaObject, IMetaObjectStub, ISVNode
    {
        public Guid ObjectGuid { get; } = Guid.NewGuid();
        public IMetaObject MetaObject => this;
        public IObject Object => this;
        public Type ObjectType => GetType();
        public ISVNode Parent { get; internal set; }
        public IMetaObjectStub GetMetaObjectStub() => this;
        public IMetaObject GetObjectToRead() => this;
    }

    public class Application : ProjectObject, IApplicationObject
    {
    }

    public class Device : ProjectObject, IDeviceObject
    {
        public IDeviceInfo DeviceInfo { get; internal set; }
        public IEnumerable Connectors { get; internal set; }
    }

    public class LibraryManager : ProjectObject, ILibManObject5, IPlaceholderRedirection
    {
        private readonly InMemoryProject project;
        private readonly List<ILibManItem> items = new List<ILibManItem>();
        private readonly Dictionary<string, string> redirects = new Dictionary<string, string>();

        internal LibraryManager(InMemoryProject project)
        {
            this.project = project;
        }

        public ILibManItem[] GetAllLibraries(bool all) => items.ToArray();

        public void Remove(ILibManItem item) => items.Remove(item);

        public void Add(ILibManItem item) => items.Add(item);

        public IPlaceholderLibManItem CreatePlaceholderLibManItem(string name, string defaultResolution, int index) => new Placeholder(this, name, defaultResolution);

        public IPlaceholderRedirection PlaceholderRedirection => this;

        public void SetRedirectedPlaceholderResolution(string placeholderName, string resolution) => redirects[placeholderName] = resolution;

        /// <summary>
        /// The installed library that the manager's redirect for the placeholder names, else its
        /// default resolution, else null
        /// </summary>
        internal IInstalledLibrary Resolve(Placeholder placeholder)
        {
            return project.FindInstalledLibrary(redirects.TryGetValue(placeholder.Name, out var redirect) ? redirect : placeholder.DefaultResolution);
        }
    }

    public class LibraryReference : ILibManItem
    {
        public LibraryReference(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Placeholder : LibraryReference, IPlaceholderLibManItem
    {
        private readonly LibraryManager manager;

        internal Placeholder(LibraryManager manager, string name, string defaultResolution) : base(name)
        {
            this.manager = manager;
            DefaultResolution = defaultResolution;
        }

        public string DefaultResolution { get; }

        public IInstalledLibrary EffectiveResolution => manager.Resolve(this);
    }

    public record InstalledLibrary(string Company, string DisplayName) : IInstalledLibrary;

    public record DeviceInfo(string Name, string Vendor) : IDeviceInfo;

    public record Connector(string Interface) : IConnector;

    public record DeviceDescription(IDeviceInfo DeviceInfo, IEnumerable Connectors) : IDeviceDescription, IDeviceIdentification
    {
        public IDeviceIdentification DeviceIdentification => this;
    }
}
