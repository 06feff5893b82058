using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Xunit;

namespace Syrivan.Tests.Mesh
{
    public class MeshCommandTests
    {
        [Fact]
        public void HeaderIsSequenceSourceDestinationOpcodeVendorThenParameters()
        {
            var bytes = new MeshCommand(0x0102, 0x8003, 0xF6, 0x4D81, new byte[] { 9 }).ToByteArray(0x0A0B0C);
            Assert.Equal(new byte[] { 0x0C, 0x0B, 0x0A, 0x02, 0x01, 0x03, 0x80, 0xF6, 0x81, 0x4D, 9 }, bytes);
        }

        [Fact]
        public void ConfigSetCarriesTypeLittleEndianValueAndResponseFlag()
        {
            var command = new BsConfigSetRequestCommand(MeshAddress.Broadcast, (BsConfigType)0x21, 0x01020304, true);
            Assert.Equal(new byte[] { 0x21, 4, 3, 2, 1, 1 }, command.Parameters);
            Assert.Equal(0xFFFF, command.DestinationAddress);
        }

        [Fact]
        public void ActionRequestCarriesPriorityTypeLevelLittleEndianSecondsAndResponseFlag()
        {
            // The simulated node ignores the time and the response flag, so no job test sees them.
            var command = new BsActionRequestCommand(0x0012, BsActionPriority.Override, BsActionType.SetLevelUser, 80, 15 * 60, false);
            Assert.Equal(new byte[] { 0x80, 0x31, 80, 0x84, 0x03, 0, 0, 0 }, command.Parameters);
        }

        [Fact]
        public void StatusResponseReadsLevelPriorityTypeAndHopCountAtTheirOffsets()
        {
            var bytes = new byte[] { 1, 0, 0, 0x05, 0x00, 0, 0, 0xDC, 0x11, 0x02, 77, 2, 3, 0, 0, 0, 0, 0, 40, 5 };
            var status = new DeviceStatusResponseCommand(bytes);
            Assert.Equal(5, status.SourceAddress);
            Assert.Equal(77, status.Level);
            Assert.Equal(2, (int)status.ActionPriority);
            Assert.Equal(3, (int)status.ActionType);
            Assert.Equal(40, status.TimeToCost);
            Assert.Equal(5, status.HopCount);
        }

        [Fact]
        public void ConfigQueryResponseReadsTypeAndValue()
        {
            var bytes = new byte[] { 1, 0, 0, 0x05, 0x00, 0, 0, 0xF5, 0x81, 0x4D, 0x21, 0x10, 0x00, 0x00, 0x00 };
            var response = new BsConfigQueryResponseCommand(bytes);
            Assert.Equal(0x21, (int)response.ConfigType);
            Assert.Equal(0x10u, response.ConfigValue);
        }
    }
}
