/*
 * Holds the device id and profile id from one scan response, both fixed at construction, and
 * derives the eight-digit hex id text and the profile's default device icon from them.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// A factory-new device that answered the scan on the default mesh.
    /// </summary>
    public class ManageDeviceAddMeshListItemViewModel : ViewModelBase
    {
        public uint DeviceId { get; }
        public ushort ProfileId { get; }

        public string DeviceIdString => DeviceId.ToString("X08");
        public string IconResource => IconHelper.GetDeviceIconResourcePath(ProfileInformationHelper.GetDefaultIcon(ProfileId));

        public ManageDeviceAddMeshListItemViewModel(uint deviceId, ushort profileId)
        {
            DeviceId = deviceId;
            ProfileId = profileId;
        }
    }
}
