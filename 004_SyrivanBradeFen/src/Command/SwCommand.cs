/*
 * Defines the Sw messages for config items (query, set, validate) and properties (query, set),
 * each a request and reply pair. Request constructors set the destination, an Sw opcode and the Sw
 * vendor id, and leave the source at 0. Their Parameters getters serialize the payload through a
 * MemoryStream. Replies take received bytes through the base constructor and decode the payload in
 * ParseParameters. Every payload starts with a type byte; value-carrying ones add a little-endian
 * uint32, and the config set adds a trailing flag byte.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class SwConfigQueryRequestCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        /// <summary>
        /// The payload is the config type alone, a single byte.
        /// </summary>
        public SwConfigQueryRequestCommand(ushort destinationAddress, SwConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.SW_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.SW_VENDOR_ID;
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


    public sealed class SwConfigQueryResponseCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        public SwConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte and a little-endian uint32, five bytes in all; with fewer bytes
        /// BinaryReader throws EndOfStreamException.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (SwConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();

            return reader;
        }
    }


    public sealed class SwConfigSetRequestCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        public bool Response { get; set; }

        /// <summary>
        /// The response flag is only stored here and is written as the final payload byte.
        /// </summary>
        public SwConfigSetRequestCommand(ushort destinationAddress, SwConfigType configType, uint configValue, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.SW_CMD_CONFIG_SET_REQUEST;
            VendorId = MeshOpcode.SW_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
            Response = response;
        }

        public override byte[] Parameters
        {
            get
            {
                // Six bytes: type, ConfigValue little-endian, then Response as one byte. Type 2,
                // value 0x100 and response false give 02 00 01 00 00 00.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                writer.Write(Response);

                return stream.ToArray();
            }
        }
    }


    public sealed class SwConfigSetResponseCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        public bool IsSuccess { get; set; }

        public SwConfigSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte, then one flag byte where any nonzero value sets IsSuccess to true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (SwConfigType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }


    public sealed class SwConfigValidateRequestCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        public uint ConfigValue { get; set; }

        /// <summary>
        /// Carries the candidate value without a response flag, under the validate opcode.
        /// </summary>
        public SwConfigValidateRequestCommand(ushort destinationAddress, SwConfigType configType, uint configValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.SW_CMD_CONFIG_VALIDATE_REQUEST;
            VendorId = MeshOpcode.SW_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
        }

        public override byte[] Parameters
        {
            get
            {
                // Five bytes: the type byte, then ConfigValue as a little-endian uint32.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);

                return stream.ToArray();
            }
        }
    }


    public sealed class SwConfigValidateResponseCommand : MeshCommand
    {
        public SwConfigType ConfigType { get; set; }

        public SwConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// The validate reply decodes only the type byte; any further bytes are left unread.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (SwConfigType)reader.ReadByte();

            return reader;
        }
    }


    public sealed class SwPropertyQueryRequestCommand : MeshCommand
    {
        public SwPropertyType PropertyType { get; set; }

        public SwPropertyQueryRequestCommand(ushort destinationAddress, SwPropertyType propertyType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.SW_CMD_PROPERTY_QUERY_REQUEST;
            VendorId = MeshOpcode.SW_VENDOR_ID;
            PropertyType = propertyType;
        }

        public override byte[] Parameters
        {
            get
            {
                // One byte: the property type.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)PropertyType);

                return stream.ToArray();
            }
        }
    }


    public sealed class SwPropertyQueryResponseCommand : MeshCommand
    {

        public SwPropertyType PropertyType { get; set; }

        public uint PropertyValue { get; set; }

        public SwPropertyQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the type byte, then the 32-bit value in little-endian order; 04 FF 00 00 00 gives
        /// type 4 and value 255.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (SwPropertyType)reader.ReadByte();
            PropertyValue = reader.ReadUInt32();

            return reader;
        }
    }


    public sealed class SwPropertySetRequestCommand : MeshCommand
    {
        public SwPropertyType PropertyType { get; set; }

        public uint PropertyValue { get; set; }

        public SwPropertySetRequestCommand(ushort destinationAddress, SwPropertyType propertyType, uint propertyValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.SW_CMD_PROPERTY_SET_REQUEST;
            VendorId = MeshOpcode.SW_VENDOR_ID;
            PropertyType = propertyType;
            PropertyValue = propertyValue;
        }

        public override byte[] Parameters
        {
            get
            {
                // Five bytes: the type byte, then PropertyValue little-endian, with no trailing
                // flag.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write((byte)PropertyType);
                writer.Write(PropertyValue);

                return stream.ToArray();
            }
        }
    }


    public sealed class SwPropertySetResponseCommand : MeshCommand
    {

        public SwPropertyType PropertyType { get; set; }

        public bool IsSuccess { get; set; }

        public SwPropertySetResponseCommand(byte[] byteArray) : base(byteArray)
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
            PropertyType = (SwPropertyType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
