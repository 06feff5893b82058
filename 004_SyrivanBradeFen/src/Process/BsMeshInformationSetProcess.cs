/*
 * Pushes a new mesh name, password, 16-byte key and mesh address to one device, then optionally a
 * group address and an apply step, as a chain of 4-byte writes. Each NextAsync call performs one
 * write through SetMeshInformationAsync, waits for a matching acknowledgement and advances State,
 * returning true while another step is due. Acknowledgements arrive through the session event
 * subscribed in the constructor; its handler completes the task source the current write created,
 * so writes must not overlap. Dispose must be called to detach that handler.
 */
using Syrivan.BradeFen.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.BradeFen.Process
{
    public class BsMeshInformationSetProcess : MeshProcess
    {
        /// <summary>
        /// Milliseconds each write waits for its acknowledgement before NextAsync fails with
        /// TimeoutException.
        /// </summary>
        private const int ResponseTimeout = 500;
        public const uint BroadcastDeviceId = 0xFFFFFFFF;

        public MeshSession Session { get; }
        /// <summary>
        /// Never set in the constructor, so the first call runs whichever BsMeshInfoSetProcessState
        /// member has the value zero.
        /// </summary>
        public BsMeshInfoSetProcessState State { get; private set; }
        public uint TargetDeviceId { get; }
        public string NewMeshName { get; }
        public string NewMeshPassword { get; }
        /// <summary>
        /// Replaced by the constructor's newMeshLtk unless that argument is null; the array is then
        /// sliced into 4-byte pieces as given, with no length check.
        /// </summary>
        public byte[] NewMeshLtk { get; } = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public ushort NewMeshAddress { get; }
        public ushort GroupAddress { get; }

        /// <summary>
        /// When false, the sequence ends after the mesh or group address and the apply step is
        /// never sent.
        /// </summary>
        private bool SendApply { get; }
        private byte[] PaddedNewMeshName { get; }
        private byte[] PaddedNewMeshPassword { get; }
        private byte[] PaddedNewMeshAddress { get; }
        private byte[] PaddedGroupAddress { get; }

        public BsMeshInformationSetProcess(MeshSession session, uint targetDeviceId, string newMeshName, string newMeshPassword, byte[] newMeshLtk, ushort newMeshAddress, ushort groupAddress = 0, bool sendApply = true)
        {
            // Limits are in characters; ASCII gives one byte per character, so 16 characters fill
            // the 16-byte buffer exactly. A null name or password throws NullReferenceException
            // here.
            if (newMeshName.Length > 16) throw new ArgumentOutOfRangeException(nameof(newMeshName));
            NewMeshName = newMeshName;
            if (newMeshPassword.Length > 16) throw new ArgumentOutOfRangeException(nameof(newMeshPassword));
            NewMeshPassword = newMeshPassword;
            if (newMeshLtk != null) NewMeshLtk = newMeshLtk;
            NewMeshAddress = newMeshAddress;
            GroupAddress = groupAddress;
            SendApply = sendApply;
            TargetDeviceId = targetDeviceId;
            Session = session;

            PaddedNewMeshName = new byte[16];
            // Bytes past the string stay zero, so "abc" gives 61 62 63 followed by 13 zero bytes;
            // characters outside ASCII are encoded as '?'.
            Encoding.ASCII.GetBytes(NewMeshName).CopyTo(PaddedNewMeshName, 0);
            PaddedNewMeshPassword = new byte[16];
            Encoding.ASCII.GetBytes(NewMeshPassword).CopyTo(PaddedNewMeshPassword, 0);
            // The address goes out little-endian whatever the host byte order, in the low two
            // bytes of a 4-byte slot: 0x0102 becomes 02 01 00 00.
            byte[] bytes = BitConverter.GetBytes(newMeshAddress);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            PaddedNewMeshAddress = new byte[4];
            bytes.CopyTo(PaddedNewMeshAddress, 0);
            bytes = BitConverter.GetBytes(groupAddress);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            PaddedGroupAddress = new byte[4];
            bytes.CopyTo(PaddedGroupAddress, 0);

            // Subscribe to response event.
            Session.BsMeshInformationSetResponseReceived += Session_BsMeshInformationSetResponseReceived;
        }

        /// <summary>
        /// Without this the session's event keeps a reference to this process and keeps calling its
        /// handler.
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribe from response event.
            Session.BsMeshInformationSetResponseReceived -= Session_BsMeshInformationSetResponseReceived;
        }

        /// <summary>
        /// One step per call: 13 writes when GroupAddress is 0 and SendApply is false, 14 with
        /// either one, 15 with both. A step that throws leaves State unchanged, so calling again
        /// repeats that same write.
        /// </summary>
        public override async Task<bool> NextAsync(CancellationToken cancellationToken = default)
        {
            switch (State)
            {
                case BsMeshInfoSetProcessState.SendName0:
                    // Name0 is paired with bytes 0 to 3 of the padded buffer, Name4 with 4 to 7,
                    // and so on; the password and key steps follow the same pattern.
                    await SetMeshInformationAsync(BsMeshInformationType.Name0, PaddedNewMeshName.Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendName4;
                    return true;
                case BsMeshInfoSetProcessState.SendName4:
                    await SetMeshInformationAsync(BsMeshInformationType.Name4, PaddedNewMeshName.Skip(4).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendName8;
                    return true;
                case BsMeshInfoSetProcessState.SendName8:
                    await SetMeshInformationAsync(BsMeshInformationType.Name8, PaddedNewMeshName.Skip(8).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendName12;
                    return true;
                case BsMeshInfoSetProcessState.SendName12:
                    await SetMeshInformationAsync(BsMeshInformationType.Name12, PaddedNewMeshName.Skip(12).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendPassword0;
                    return true;
                case BsMeshInfoSetProcessState.SendPassword0:
                    await SetMeshInformationAsync(BsMeshInformationType.Password0, PaddedNewMeshPassword.Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendPassword4;
                    return true;
                case BsMeshInfoSetProcessState.SendPassword4:
                    await SetMeshInformationAsync(BsMeshInformationType.Password4, PaddedNewMeshPassword.Skip(4).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendPassword8;
                    return true;
                case BsMeshInfoSetProcessState.SendPassword8:
                    await SetMeshInformationAsync(BsMeshInformationType.Password8, PaddedNewMeshPassword.Skip(8).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendPassword12;
                    return true;
                case BsMeshInfoSetProcessState.SendPassword12:
                    await SetMeshInformationAsync(BsMeshInformationType.Password12, PaddedNewMeshPassword.Skip(12).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendLtk0;
                    return true;
                case BsMeshInfoSetProcessState.SendLtk0:
                    // Take and Skip stop at the array's end, so a key shorter than 16 bytes yields
                    // short or empty slices here.
                    await SetMeshInformationAsync(BsMeshInformationType.Ltk0, NewMeshLtk.Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendLtk4;
                    return true;
                case BsMeshInfoSetProcessState.SendLtk4:
                    await SetMeshInformationAsync(BsMeshInformationType.Ltk4, NewMeshLtk.Skip(4).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendLtk8;
                    return true;
                case BsMeshInfoSetProcessState.SendLtk8:
                    await SetMeshInformationAsync(BsMeshInformationType.Ltk8, NewMeshLtk.Skip(8).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendLtk12;
                    return true;
                case BsMeshInfoSetProcessState.SendLtk12:
                    await SetMeshInformationAsync(BsMeshInformationType.Ltk12, NewMeshLtk.Skip(12).Take(4).ToArray(), cancellationToken);
                    State = BsMeshInfoSetProcessState.SendMeshAddress;
                    return true;
                case BsMeshInfoSetProcessState.SendMeshAddress:
                    await SetMeshInformationAsync(BsMeshInformationType.MeshAddress, PaddedNewMeshAddress, cancellationToken);
                    // A group address of 0 is treated as no group, so the group step is skipped.
                    if (GroupAddress == 0)
                    {
                        if (SendApply)
                        {
                            State = BsMeshInfoSetProcessState.SendApply;
                            return true;
                        }
                        else
                        {
                            // Ends the sequence without moving State, so a further call would
                            // resend the mesh address.
                            return false;
                        }
                    }
                    else
                    {
                        State = BsMeshInfoSetProcessState.SendGroupAddress;
                        return true;
                    }
                case BsMeshInfoSetProcessState.SendGroupAddress:
                    await SetMeshInformationAsync(BsMeshInformationType.GroupAddress, PaddedGroupAddress, cancellationToken);
                    if (SendApply)
                    {
                        State = BsMeshInfoSetProcessState.SendApply;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case BsMeshInfoSetProcessState.SendApply:
                    // Four zero bytes are the apply step's data; State stays SendApply, so another
                    // call would send it again.
                    await SetMeshInformationAsync(BsMeshInformationType.Apply, new byte[] { 0, 0, 0, 0 }, cancellationToken);
                    return false;
                default:
                    throw new Exception("Unknown internal state.");
            }
        }

        /// <summary>
        /// Task source for the write now in flight; replaced before every send and completed by the
        /// event handler.
        /// </summary>
        TaskCompletionSource<BsMeshInformationType> bsMeshInformationSetResponseTcs;
        /// <summary>
        /// Sends one 4-byte piece addressed to 0xFFFF and tagged with TargetDeviceId, then waits up
        /// to ResponseTimeout for an acknowledgement from that device.
        /// </summary>
        private async Task SetMeshInformationAsync(BsMeshInformationType informationType, byte[] data, CancellationToken cancellationToken)
        {
            // Created before sending, so an acknowledgement that arrives during SendCommandAsync
            // still finds the current source.
            bsMeshInformationSetResponseTcs = new TaskCompletionSource<BsMeshInformationType>();
            await Session.SendCommandAsync(new BsMeshInformationSetRequestCommand(0xFFFF, TargetDeviceId, informationType, data));
            // WhenAny does not throw here; a cancelled token ends the delay early and the
            // still-pending source then yields the TimeoutException below.
            await Task.WhenAny(bsMeshInformationSetResponseTcs.Task, Task.Delay(ResponseTimeout, cancellationToken));
            if (!bsMeshInformationSetResponseTcs.Task.IsCompleted)
            {
                throw new TimeoutException("No response received from the device.");
            }

            var response = await bsMeshInformationSetResponseTcs.Task;
            // A late acknowledgement for the previous piece can complete the new source, so the
            // echoed type is checked; a mismatch throws and State is not advanced.
            if (response != informationType)
            {
                throw new Exception("Unexpected response received.");
            }
        }

        /// <summary>
        /// Replies from other devices are ignored. The source is null before the first write, hence
        /// the null-conditional, and TrySetResult ignores duplicate replies after the first.
        /// </summary>
        private void Session_BsMeshInformationSetResponseReceived(object sender, ResponseReceivedEventArgs<BsMeshInformationSetResponseCommand> e)
        {
            // Done.
            if (e.Command.DeviceId == TargetDeviceId)
            {
                bsMeshInformationSetResponseTcs?.TrySetResult(e.Command.InformationType);
            }
        }
    }
}
