/*
 * Defines the Ms messages for config items (query, set, validate) and properties (query, set).
 * Each request constructor sets the destination, the matching Ms opcode and the Ms vendor id, and
 * leaves the source at 0. Its Parameters getter writes the payload with BinaryWriter. Each reply
 * is built from received bytes and decoded in ParseParameters. Every payload uses one layout: a
 * type byte, then a little-endian uint32 value where present, then a one-byte flag where present.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Asks a node for one config item; the payload is only the config type byte.
    /// </summary>
    public sealed class MsConfigQueryRequestCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public MsConfigQueryRequestCommand(ushort destinationAddress, MsConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.MS_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.MS_VENDOR_ID;
            ConfigType = configType;
        }

        public override byte[] Parameters
        {
            get
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                
                writer.Write((byte)ConfigType);
                
                return stream.ToArray();
            }
        }
    }


    /// <summary>
    /// Reply to the config query; ConfigType lets the caller pair the value with the item it asked
    /// for.
    /// </summary>
    public sealed class MsConfigQueryResponseCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        public MsConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads five bytes: the type byte, then a little-endian uint32. For example, 01 E8 03 00
        /// 00 gives type 1 and value 1000.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (MsConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();

            return reader;
        }
    }


    public sealed class MsConfigSetRequestCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        public bool Response { get; set; }

        /// <summary>
        /// The response argument is stored as-is and becomes the last payload byte.
        /// </summary>
        public MsConfigSetRequestCommand(ushort destinationAddress, MsConfigType configType, uint configValue, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.MS_CMD_CONFIG_SET_REQUEST;
            VendorId = MeshOpcode.MS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
            Response = response;
        }

        public override byte[] Parameters
        {
            get
            {
                // Six bytes: type, value in little-endian order, then Response as 1 or 0. Type 3,
                // value 10 and response true give 03 0A 00 00 00 01.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                writer.Write(Response);

                return stream.ToArray();
            }
        }
    }


    public sealed class MsConfigSetResponseCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public bool IsSuccess { get; set; }

        public MsConfigSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte, then one byte where any nonzero value makes IsSuccess true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (MsConfigType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }


    public sealed class MsConfigValidateRequestCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        /// <summary>
        /// Same five-byte layout as the set request but without the trailing flag, sent under the
        /// validate opcode.
        /// </summary>
        public MsConfigValidateRequestCommand(ushort destinationAddress, MsConfigType configType, uint configValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.MS_CMD_CONFIG_VALIDATE_REQUEST;
            VendorId = MeshOpcode.MS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
        }

        public override byte[] Parameters
        {
            get
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);

                return stream.ToArray();
            }
        }
    }


    public sealed class MsConfigValidateResponseCommand : MeshCommand
    {
        public MsConfigType ConfigType { get; set; }

        public MsConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// The validate reply carries only the type byte; nothing after it is read.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (MsConfigType)reader.ReadByte();

            return reader;
        }
    }


    public sealed class MsPropertyQueryRequestCommand : MeshCommand
    {
        public MsPropertyType PropertyType { get; set; }

        /// <summary>
        /// Asks a node for one property; the payload is just the property type byte.
        /// </summary>
        public MsPropertyQueryRequestCommand(ushort destinationAddress, MsPropertyType propertyType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.MS_CMD_PROPERTY_QUERY_REQUEST;
            VendorId = MeshOpcode.MS_VENDOR_ID;
            PropertyType = propertyType;
        }

        public override byte[] Parameters
        {
            get
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)PropertyType);

                return stream.ToArray();
            }
        }
    }


    public sealed class MsPropertyQueryResponseCommand : MeshCommand
    {
        public MsPropertyType PropertyType { get; set; }

        public uint PropertyValue { get; set; }

        public MsPropertyQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the property type byte, then a little-endian uint32 value, five bytes in all.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (MsPropertyType)reader.ReadByte();
            PropertyValue = reader.ReadUInt32();

            return reader;
        }
    }


    public sealed class MsPropertySetRequestCommand : MeshCommand
    {
        public MsPropertyType PropertyType { get; set; }

        public uint PropertyValue { get; set; }

        public MsPropertySetRequestCommand(ushort destinationAddress, MsPropertyType propertyType, uint propertyValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.MS_CMD_PROPERTY_SET_REQUEST;
            VendorId = MeshOpcode.MS_VENDOR_ID;
            PropertyType = propertyType;
            PropertyValue = propertyValue;
        }

        /// <summary>
        /// Five bytes: the type byte, then PropertyValue little-endian; unlike the config set,
        /// there is no response flag.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)PropertyType);
                writer.Write(PropertyValue);

                return stream.ToArray();
            }
        }
    }


    public sealed class MsPropertySetResponseCommand : MeshCommand
    {

        public MsPropertyType PropertyType { get; set; }

        public bool IsSuccess { get; set; }

        public MsPropertySetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte, then a one-byte success flag where nonzero means true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (MsPropertyType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
