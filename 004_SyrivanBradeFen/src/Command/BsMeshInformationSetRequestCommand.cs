/*
 * Builds a mesh-information set request that carries a caller-supplied byte array. The constructor
 * stores the array reference, and Parameters writes the array after a five-byte head made of
 * DeviceId and the type byte.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsMeshInformationSetRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsMeshInformationType InformationType { get; set; }
        public byte[] Data { get; set; }

        public BsMeshInformationSetRequestCommand(ushort destinationAddress, uint deviceId, BsMeshInformationType informationType, byte[] data)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_MESHINFO_SET_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            InformationType = informationType;
            Data = data;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(DeviceId);
                writer.Write((byte)InformationType);
                // Write(byte[]) adds no length prefix and throws ArgumentNullException when Data
                // is null; a three-byte Data, for example, makes an eight-byte payload.
                writer.Write(Data);
                return ms.ToArray();
            }
        }
    }
}
