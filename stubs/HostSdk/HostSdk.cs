// Stand-in of the host automation IDE's SDK, not the SDK itself: only the interfaces and
// members that src/VersionUpgradeHelperClass.cs calls. stubs/InMemoryHost implements them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace _3S.CoDeSys.Core.Objects
{
    public interface IObject
    {
        IMetaObject MetaObject { get; }
    }

    public interface IMetaObject
    {
        Guid ObjectGuid { get; }
        IObject Object { get; }
    }

    public interface IMetaObjectStub
    {
        Guid ObjectGuid { get; }
        Type ObjectType { get; }
    }

    /// <summary>
    /// A node of the project's device tree
    /// </summary>
    public interface ISVNode
    {
        Guid ObjectGuid { get; }
        Type ObjectType { get; }
        ISVNode Parent { get; }
        IMetaObjectStub GetMetaObjectStub();
        IMetaObject GetObjectToRead();
    }

    public interface INavigatorControl
    {
        IEnumerable<ISVNode> AllSVNodes { get; }
    }
}

namespace _3S.CoDeSys.ApplicationObject
{
    public interface IApplicationObject : Core.Objects.IObject
    {
    }
}

namespace _3S.CoDeSys.LibManObject
{
    public interface ILibManItem
    {
        string Name { get; }
    }

    public interface IPlaceholderLibManItem : ILibManItem
    {
        string DefaultResolution { get; }
        IInstalledLibrary EffectiveResolution { get; }
    }

    /// <summary>
    /// A library in the repository of installed libraries
    /// </summary>
    public interface IInstalledLibrary
    {
        string Company { get; }
        string DisplayName { get; }
    }

    /// <summary>
    /// The repository of installed libraries
    /// </summary>
    public interface ILibraryManager
    {
        IInstalledLibrary[] GetAllLibraries(bool all);
    }

    public interface ILibManObject : Core.Objects.IObject
    {
        ILibManItem[] GetAllLibraries(bool all);
        void Remove(ILibManItem item);
    }

    public interface ILibManObject3 : ILibManObject
    {
        IPlaceholderLibManItem CreatePlaceholderLibManItem(string name, string defaultResolution, int index);
        void Add(ILibManItem item);
    }

    public interface ILibManObject5 : ILibManObject3
    {
        IPlaceholderRedirection PlaceholderRedirection { get; }
    }

    public interface IPlaceholderRedirection
    {
        void SetRedirectedPlaceholderResolution(string placeholderName, string resolution);
    }

    public interface ILibraryLoader
    {
    }

    public interface ILibraryLoader6 : ILibraryLoader
    {
        void LoadLibrary(string libraryName, int projectHandle, Guid applicationGuid, bool flag);
    }
}

namespace _3S.CoDeSys.DeviceObject
{
    public interface IDeviceInfo
    {
        string Name { get; }
        string Vendor { get; }
    }

    public interface IConnector
    {
        string Interface { get; }
    }

    public interface IDeviceIdentification
    {
    }

    public interface IDeviceObject : Core.Objects.IObject
    {
        IDeviceInfo DeviceInfo { get; }
        IEnumerable Connectors { get; }
    }

    public interface IDeviceDescription
    {
        IDeviceInfo DeviceInfo { get; }
        IEnumerable Connectors { get; }
        IDeviceIdentification DeviceIdentification { get; }
    }

    public interface IDeviceDescriptionCollection : IEnumerable<IDeviceDescription>
    {
        IEnumerable<IDeviceDescription> GetDevicesOfVendor(string vendor);
    }

    public interface IDeviceRepository
    {
        IDeviceDescriptionCollection GetAllDevices();
    }
}
