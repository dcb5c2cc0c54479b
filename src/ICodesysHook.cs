using System;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.LibManObject;

namespace CodesysHook
{
    /// <summary>
    /// The host IDE as VersionUpgradeHelperClass sees it. Its caller hands in an implementation.
    /// </summary>
    public interface ICodesysHook
    {
        Guid[] GetAllObjects();

        IMetaObjectStub GetMetaObjectStub(Guid objectGuid);

        IMetaObject GetObject(Guid objectGuid, bool toModify);

        void CommitAndReleaseObject(IMetaObject metaObject);

        /// <summary>
        /// The repository of installed libraries
        /// </summary>
        ILibraryManager CreateLibraryManager();

        /// <summary>
        /// The project's device tree; null when the project has none
        /// </summary>
        INavigatorControl DevicesNavigatorControl { get; }

        IDeviceRepository DeviceRepository { get; }

        void ReplaceDevice(IDeviceIdentification deviceIdentification, Guid objectGuid);

        ILibraryLoader LibraryLoader { get; }

        int PrimaryProjectHandle { get; }
    }
}
