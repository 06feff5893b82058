using Syrivan.BradeFen.Command;
using Xunit;

namespace Syrivan.Tests
{
    /// <summary>
    /// The bytes the app's control, manage and statistics jobs put on the mesh, built as the app builds them.
    /// </summary>
    public class MeshCommandEncodingTests
    {
        [Theory]
        // Control popup "Override" with a level, with level 0 (off), and "Autonomous" + Set active, each for 15 min.
        [InlineData(BsActionPriority.Override, BsActionType.SetLevelUser, 80, new byte[] { 0x80, 0x31, 80, 0x84, 0x03, 0, 0, 0 })]
        [InlineData(BsActionPriority.Override, BsActionType.SetLevelUser, 0, new byte[] { 0x80, 0x31, 0, 0x84, 0x03, 0, 0, 0 })]
        [InlineData(BsActionPriority.Autonomous, BsActionType.SetLevelActive, 0, new byte[] { 0x00, 0x30, 0, 0x84, 0x03, 0, 0, 0 })]
        public void ActionRequestCarriesPriorityTypeLevelAndSeconds(BsActionPriority priority, BsActionType type, byte level, byte[] expected)
        {
            Assert.Equal(expected, new BsActionRequestCommand(0x0012, priority, type, level, 15 * 60, false).Parameters);
        }

        [Fact]
        public void ReleaseSetsPriorityZero()
        {
            Assert.Equal(new byte[] { 0x00 }, new BsPrioritySetCommand(0x0012, BsActionPriority.Autonomous).Parameters);
        }

        [Fact]
        public void StatusRefreshIsBroadcastWithTenHops()
        {
            var command = new DeviceStatusRequestCommand(0xFFFF, 10);

            Assert.Equal(0xFFFF, command.DestinationAddress);
            Assert.Equal(new byte[] { 10 }, command.Parameters);
        }

        [Theory]
        [InlineData(BsControlOperation.Commission, 0x80)]
        [InlineData(BsControlOperation.Reboot, 0xFF)]
        public void IdentifyAndRebootOperationCodes(BsControlOperation operation, byte code)
        {
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, code }, new BsControlRequestCommand(0x0012, uint.MaxValue, operation).Parameters);
        }

        [Theory]
        // Group membership apply clears every group first; group delete removes one group.
        [InlineData(BsGroupConfigOperation.Clear, 0x0000, new byte[] { 0, 0x00, 0x00 })]
        [InlineData(BsGroupConfigOperation.Delete, 0x8001, new byte[] { 2, 0x01, 0x80 })]
        public void GroupConfigOperationAndAddress(BsGroupConfigOperation operation, ushort groupAddress, byte[] expected)
        {
            Assert.Equal(expected, new BsGroupConfigRequestCommand(0x0012, operation, groupAddress).Parameters);
        }

        [Theory]
        // The "Erase device configurations" box ticked, and not ticked.
        [InlineData(BsKickoutMode.EraseConfigurations, 1)]
        [InlineData(BsKickoutMode.KeepConfigurations, 0)]
        public void KickoutModeFollowsEraseChoice(BsKickoutMode mode, byte code)
        {
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, code }, new BsKickoutRequestCommand(0xFFFF, 0x12345678, mode).Parameters);
        }

        [Theory]
        // Device information reads the profile; firmware pages read the version.
        [InlineData(BsPropertyType.ProfileId, 0x02)]
        [InlineData(BsPropertyType.FirmwareVersion, 0xF0)]
        public void PropertyQueryTypeCodes(BsPropertyType type, byte code)
        {
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, code }, new BsPropertyQueryRequestCommand(0x0012, 0x12345678, type).Parameters);
        }

        [Theory]
        // Scene n clears slot 0x20 + n - 1, schedule n slot 0x30 + n - 1; group configure enforces the level range at 0 and 1.
        [InlineData(BsConfigType.SceneLevelMin, 3, 0x22)]
        [InlineData(BsConfigType.ScheduleLevelMin, 1, 0x30)]
        [InlineData(BsConfigType.LevelMinimum, 1, 0x00)]
        [InlineData(BsConfigType.LevelMaximum, 1, 0x01)]
        public void ConfigSetSlotCodes(BsConfigType first, int number, byte code)
        {
            Assert.Equal(new byte[] { code, 0xF0, 0, 0, 0, 0 }, new BsConfigSetRequestCommand(0xFFFF, first + number - 1, 0xF0, false).Parameters);
        }

        [Theory]
        [InlineData(LsConfigType.Threshold, 0x04)]
        [InlineData(LsConfigType.Hysteresis, 0x05)]
        [InlineData(LsConfigType.Interval, 0x03)]
        public void LuminanceSensorConfigCodes(LsConfigType type, byte code)
        {
            Assert.Equal(code, new LsConfigSetRequestCommand(0x0012, type, 0, true).Parameters[0]);
        }

        [Theory]
        // Calibration: model, target, sensitivity, then start (1) / stop (0).
        [InlineData(MsPropertyType.TestModel, 0x02)]
        [InlineData(MsPropertyType.TestTarget, 0x04)]
        [InlineData(MsPropertyType.TestSensitivity, 0x03)]
        [InlineData(MsPropertyType.TestEnabled, 0x01)]
        public void MotionSensorCalibrationPropertyCodes(MsPropertyType type, byte code)
        {
            Assert.Equal(code, new MsPropertySetRequestCommand(0x0012, type, 1).Parameters[0]);
        }

        [Theory]
        // DALI commissioning: the slave address written by hand, then the module picks the address and configures (3)
        // or configures with the address written (2).
        [InlineData(DlPropertyType.CommissioningAddress, 5u, new byte[] { 2, 5, 0, 0, 0 })]
        [InlineData(DlPropertyType.CommissioningOperation, (uint)(DlCommissioningOperation.Configuration | DlCommissioningOperation.AddressAssignment), new byte[] { 0, 3, 0, 0, 0 })]
        [InlineData(DlPropertyType.CommissioningOperation, (uint)DlCommissioningOperation.Configuration, new byte[] { 0, 2, 0, 0, 0 })]
        public void DaliCommissioningProperties(DlPropertyType type, uint value, byte[] expected)
        {
            Assert.Equal(expected, new DlPropertySetRequestCommand(0x0012, type, value).Parameters);
        }

        [Fact]
        public void StatisticsComputeAsksAverageMinimumMaximumDutyAtOnce()
        {
            Assert.Equal(0x1F, new StComputeRequestCommand(0x0012, 7, 1, 0, 60, StComputeType.AvgMinMaxDty).Parameters[7]);
        }
    }
}
