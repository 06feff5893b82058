using Plugin.BLE.Abstractions.Contracts;
using Syrivan.BradeFen;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Pairs a discovered Bluetooth LE device with the mesh advertisement it sent, so both travel
    /// as one value.
    /// </summary>
    public class MeshDeviceInformation
    {
        public IDevice Device { get; set; }
        public MeshRspAdvertisement Advertisement { get; set; }

        public MeshDeviceInformation(IDevice device, MeshRspAdvertisement advertisement)
        {
            Device = device;
            Advertisement = advertisement;
        }
    }
}
