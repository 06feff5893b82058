/*
 * Defines the Ls property messages: a set request that encodes a property type and a 32-bit value,
 * plus query and set replies that decode the same fields from received bytes. The request fills
 * its header in the constructor and its payload in Parameters; the replies fill their properties
 * in ParseParameters.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsPropertyQueryResponseCommand : MeshCommand
    {
        /// <summary>
        /// 属性类型
        /// </summary>
        public LsPropertyType PropertyType { get; set; }

        /// <summary>
        /// 属性值
        /// </summary>
        public uint PropertyValue { get; set; }

        public LsPropertyQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads five bytes: one type byte, then a little-endian uint32. For example, 02 10 00 00
        /// 00 gives type 2 and value 16. If fewer bytes remain, BinaryReader throws
        /// EndOfStreamException.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (LsPropertyType)reader.ReadByte();
            PropertyValue = reader.ReadUInt32();
            
            return reader;
        }
    }


    public sealed class LsPropertySetRequestCommand : MeshCommand
    {
        public LsPropertyType PropertyType { get; set; }

        public uint PropertyValue { get; set; }

        public LsPropertySetRequestCommand(ushort destinationAddress, LsPropertyType propertyType, uint propertyValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LS_CMD_PROPERTY_SET_REQUEST;
            VendorId = MeshOpcode.LS_VENDOR_ID;
            PropertyType = propertyType;
            PropertyValue = propertyValue;
        }

        public override byte[] Parameters
        {
            get
            {
                // The payload is five bytes: the type byte, then PropertyValue in little-endian
                // order, so the value 0x01020304 follows the type as 04 03 02 01.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)PropertyType);
                writer.Write(PropertyValue);

                return stream.ToArray();
            }
        }
    }


    public sealed class LsPropertySetResponseCommand : MeshCommand
    {

        public LsPropertyType PropertyType { get; set; }

        public bool IsSuccess { get; set; }

        public LsPropertySetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte, then one more byte as a boolean; BinaryReader treats any nonzero
        /// byte as true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (LsPropertyType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();
            
            return reader;
        }
    }
}
