/*
 * Runs an encrypted session with a mesh device over a MeshConnection. LoginAsync does a seed
 * exchange on the pair channel, checks the device's answer and derives SessionKey, which every
 * later step needs. ConfigureAsync can then write a new network name, password and long-term key,
 * each encrypted under that key, and checks the device's confirmation. SendCommandAsync sends
 * commands one at a time and tags each with a 24-bit sequence number that also feeds the
 * encryption IV. Notifications are subscribed at login; each is decrypted, routed by vendor id and
 * then opcode, and raised as a typed event, and any failure on that path is reported through
 * ReceiveExceptionRaised instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.BradeFen
{
    /// <summary>
    /// Holds the session key and sequence counter for one connection. Commands can be sent, or
    /// notifications decoded, only after LoginAsync has set SessionKey.
    /// </summary>
    public class MeshSession
    {
        /// <summary>
        /// Highest value the 24-bit sequence counter can hold. The counter starts here, so the
        /// first command after login carries this value and the increment after it wraps to 0.
        /// </summary>
        private const int MaxSequenceNumber = 0xFFFFFF;

        /// <summary>
        /// Milliseconds SendCommandAsync waits for a write before giving up with a
        /// TimeoutException.
        /// </summary>
        private const int WriteTimeout = 500;

        /// <summary>
        /// The transport for the pair, command and notify channels. ProxyDeviceId and both IV
        /// builders read it on every use, so swapping it mid-session changes the MAC they are based
        /// on.
        /// </summary>
        public MeshConnection Connection { get; set; }

        /// <summary>
        /// Builds a 32-bit id from the first four bytes of the connection's MAC address, read
        /// little-endian whatever the host byte order is. Example: MAC bytes 0x11, 0x22, 0x33, 0x44
        /// give 0x44332211. On a big-endian host the four bytes are reversed first, so BitConverter
        /// gives that same value.
        /// </summary>
        public uint ProxyDeviceId
        {
            get
            {
                var macAddresses = Connection.MacAddress.Take(4).ToArray();

                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(macAddresses);
                }

                return BitConverter.ToUInt32(macAddresses, 0);
            }
        }

        /// <summary>
        /// True once LoginAsync has completed a successful exchange and stored SessionKey. A failed
        /// login (PAIR_ENC_FAIL) leaves it false.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                if (SessionKey == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Raised when a notification cannot be decrypted, parsed or handled, including when a
        /// handler of one of the typed events below throws. With no subscriber the error is
        /// dropped.
        /// </summary>
        public event EventHandler<ErrorEventArgs> ReceiveExceptionRaised;

        /// <summary>
        /// Each event below matches one vendor id and opcode pair handled in the Process methods.
        /// The response is parsed from the decrypted bytes only when the event has a subscriber,
        /// because the null-conditional Invoke skips its arguments when the event is null.
        /// </summary>
        public event ResponseReceivedEventHandler<Command.DeviceStatusResponseCommand> DeviceStatusResponseReceived;

        /// <summary>
        /// Raised once for each non-zero-address device entry in an online-status notification, so
        /// one notification can raise it zero, one or two times.
        /// </summary>
        public event ResponseReceivedEventHandler<Command.DeviceOnlineStatusCommand.DeviceInformation> DeviceOnlineStatusReceived;

        public event ResponseReceivedEventHandler<Command.MeshOtaVersionQueryResponseCommand> MeshOtaVersionQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.MeshOtaStateQueryResponseCommand> MeshOtaStateQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsScanResponseCommand> BsScanResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsPingResponseCommand> BsPingResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsPropertySetResponseCommand> BsPropertySetResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsPropertyQueryResponseCommand> BsPropertyQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsConfigQueryResponseCommand> BsConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsConfigSetResponseCommand> BsConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsConfigValidateResponseCommand> BsConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsControlResponseCommand> BsControlResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsMeshAddressSetResponseCommand> BsMeshAddressSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsMeshInformationSetResponseCommand> BsMeshInformationSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsKickoutResponseCommand> BsKickoutResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsGroupConfigResponseCommand> BsGroupConfigResponseReceived;

        public event ResponseReceivedEventHandler<Command.BsGroupQueryResponseCommand> BsGroupQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.LtConfigQueryResponseCommand> LtConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.LtConfigSetResponseCommand> LtConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.LtConfigValidateResponseCommand> LtConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.LiConfigQueryResponseCommand> LiConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.LiConfigSetResponseCommand> LiConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.LiConfigValidateResponseCommand> LiConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.DlPropertyQueryResponseCommand> DlPropertyQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.DlPropertySetResponseCommand> DlPropertySetResponseReceived;

        public event ResponseReceivedEventHandler<Command.DlConfigQueryResponseCommand> DlConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.DlConfigSetResponseCommand> DlConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.DlConfigValidateResponseCommand> DlConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.SwPropertyQueryResponseCommand> SwPropertyQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.SwPropertySetResponseCommand> SwPropertySetResponseReceived;

        public event ResponseReceivedEventHandler<Command.SwConfigQueryResponseCommand> SwConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.SwConfigSetResponseCommand> SwConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.SwConfigValidateResponseCommand> SwConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.StSnapshotResponseCommand> StSnapshotResponseReceived;

        public event ResponseReceivedEventHandler<Command.StCountResponseCommand> StCountResponseReceived;

        public event ResponseReceivedEventHandler<Command.StGetResponseCommand> StGetResponseReceived;

        public event ResponseReceivedEventHandler<Command.StComputeResponseCommand> StComputeResponseReceived;

        public event ResponseReceivedEventHandler<Command.MsPropertyQueryResponseCommand> MsPropertyQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.MsPropertySetResponseCommand> MsPropertySetResponseReceived;

        public event ResponseReceivedEventHandler<Command.MsConfigQueryResponseCommand> MsConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.MsConfigSetResponseCommand> MsConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.MsConfigValidateResponseCommand> MsConfigValidateResponseReceived;

        public event ResponseReceivedEventHandler<Command.LsPropertyQueryResponseCommand> LsPropertyQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.LsPropertySetResponseCommand> LsPropertySetResponseReceived;

        public event ResponseReceivedEventHandler<Command.LsConfigQueryResponseCommand> LsConfigQueryResponseReceived;

        public event ResponseReceivedEventHandler<Command.LsConfigSetResponseCommand> LsConfigSetResponseReceived;

        public event ResponseReceivedEventHandler<Command.LsConfigValidateResponseCommand> LsConfigValidateResponseReceived;

        /// <summary>
        /// Set only by LoginAsync on success. ConfigureAsync, SendCommandAsync and notification
        /// decryption all pass it to MeshCrypto, so they depend on a prior successful login.
        /// </summary>
        public byte[] SessionKey { get; private set; }

        /// <summary>
        /// The sequence number the next outgoing command will use. The setter reduces a value
        /// modulo 0x1000000 (2^24), so incrementing from 0xFFFFFF stores 0 rather than 0x1000000.
        /// </summary>
        public int SequenceNumber
        {
            get
            {
                return sequenceNumber;
            }
            set
            {
                sequenceNumber = value % 0x1000000;
            }
        }
        /// <summary>
        /// Starts at the maximum so the wrap to 0 happens right after the first command. LoginAsync
        /// resets it to the same value.
        /// </summary>
        private int sequenceNumber = MaxSequenceNumber;

        /// <summary>
        /// Lets one SendCommandAsync call at a time read, use and increment the sequence number.
        /// Without it, two concurrent sends could encrypt with the same number and IV.
        /// </summary>
        private SemaphoreSlim sendCommandLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only stores the connection. Nothing is subscribed or sent until LoginAsync is called.
        /// </summary>
        public MeshSession(MeshConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Returns false if the device rejects the pairing with PAIR_ENC_FAIL, and throws if the
        /// device's proof does not match or the opcode is unknown. On success it stores the session
        /// key, resets the sequence counter and turns on notifications.
        /// </summary>
        public async Task<bool> LoginAsync(string meshName, string meshPassword, CancellationToken cancellationToken = default)
        {
            // The shared secret is derived from the mesh name and password alone. The fresh client
            // seed makes the encrypted proof differ on each login.
            var secret = MeshCrypto.GenerateSecret(meshName, meshPassword);
            var clientSeed = MeshCrypto.GenerateSeed();
            var encryptedSecret = MeshCrypto.EncryptSecret(secret, clientSeed);

            // The request buffer is a fixed 17 bytes. A MemoryStream over an existing array cannot
            // grow, so the opcode, seed and 8-byte proof written into it must fit, and any bytes
            // left unwritten stay zero.
            var blbRequestCommand = new byte[17];
            var requestCommandWriter = new BinaryWriter(new MemoryStream(blbRequestCommand));
            requestCommandWriter.Write(MeshOpcode.PAIR_ENC_REQ);
            requestCommandWriter.Write(clientSeed);
            // Only the first 8 bytes of the encrypted secret are sent as the client's proof.
            requestCommandWriter.Write(encryptedSecret.Take(8).ToArray());

            await Connection.WritePairAsync(blbRequestCommand, cancellationToken);

            // The reply starts with an opcode byte that decides how the rest is read.
            var blbChallengeResponseCommand = await Connection.ReadPairAsync(cancellationToken);
            var challengeResponseCommandReader = new BinaryReader(new MemoryStream(blbChallengeResponseCommand));
            var responseOpcode = challengeResponseCommandReader.ReadByte();

            byte[] deviceSeed, deviceSecret;
            switch (responseOpcode)
            {
                case MeshOpcode.PAIR_ENC_RSP:
                    {
                        // The device sends its own 8-byte seed, followed by the first 8 bytes of
                        // the shared secret encrypted with that seed. If the reply is short,
                        // ReadBytes returns fewer bytes and the comparison below fails.
                        deviceSeed = challengeResponseCommandReader.ReadBytes(8);
                        deviceSecret = challengeResponseCommandReader.ReadBytes(8);

                        // The device has to prove it holds the same secret: the client encrypts
                        // the secret with the device's seed and compares the first 8 bytes. A
                        // mismatch throws rather than returning false, so callers can tell a wrong
                        // device answer apart from a refusal.
                        if (!MeshCrypto.EncryptSecret(secret, deviceSeed).Take(8).SequenceEqual(deviceSecret))
                        {
                            throw new Exception("Log-in failed due to secret mismatch.");
                        }
                    }
                    break;
                case MeshOpcode.PAIR_ENC_FAIL:
                    // A refusal leaves SessionKey untouched, so IsAuthenticated keeps its previous
                    // value.
                    return false;
                default:
                    throw new Exception("Unknown response opcode received.");
            }

            // The session key depends on the secret and on both seeds, so each login yields a new
            // key even with the same credentials.
            SessionKey = MeshCrypto.GenerateSessionKey(secret, clientSeed, deviceSeed);
            // Both ends start counting again after a new key, so the counter returns to its
            // starting value.
            SequenceNumber = MaxSequenceNumber;

            // The handler is attached before notifications are enabled, so notifications raised
            // after subscribing find it in place. Each successful call attaches it again.
            Connection.NotifyUpdated += Connection_NotifyUpdated;
            // Writes a single byte 1 to the notify channel before subscribing to it.
            await Connection.WriteNotifyAsync(new byte[] { 1 }, cancellationToken);
            await Connection.SubscribeNotifyAsync();

            return true;
        }

        /// <summary>
        /// Same as the full overload, using MeshCrypto.DefaultLtk as the long-term key.
        /// </summary>
        public Task<bool> ConfigureAsync(string meshName, string meshPassword, CancellationToken cancellationToken = default)
        {
            return ConfigureAsync(meshName, meshPassword, MeshCrypto.DefaultLtk, cancellationToken);
        }

        /// <summary>
        /// Needs a prior successful login, because every field is encrypted with SessionKey.
        /// Returns true only if the device's confirmation matches the value computed here, and
        /// throws on a wrong reply opcode, an LTK that is not 16 bytes, or a name or password
        /// longer than 16 UTF-8 bytes (CopyTo into the 16-byte buffer throws).
        /// </summary>
        public async Task<bool> ConfigureAsync(string meshName, string meshPassword, byte[] ltk, CancellationToken cancellationToken = default)
        {
            // Name and password are zero-padded to exactly 16 bytes. A shorter string leaves its
            // trailing bytes at 0, which also feeds the XOR check below.
            var meshNameBytes = new byte[16];
            Encoding.UTF8.GetBytes(meshName).CopyTo(meshNameBytes, 0);

            var meshPasswordBytes = new byte[16];
            Encoding.UTF8.GetBytes(meshPassword).CopyTo(meshPasswordBytes, 0);

            // The length check comes after the name and password are copied, so a long name throws
            // before a bad LTK is reported.
            if (ltk.Length != 16)
            {
                throw new Exception("The length of LTK must be 16 bytes.");
            }

            var encryptedMeshName = MeshCrypto.Encrypt(meshNameBytes, SessionKey);
            var encryptedMeshPassword = MeshCrypto.Encrypt(meshPasswordBytes, SessionKey);
            var encryptedLtk = MeshCrypto.Encrypt(ltk, SessionKey);

            // Each field goes in its own pair write, with its opcode byte first, in the order
            // name, password, LTK. The device's single confirmation is read only after all three.
            var commandByteMeshName = new byte[] { MeshOpcode.PAIR_NETWORK_NAME }.Concat(encryptedMeshName).ToArray();
            await Connection.WritePairAsync(commandByteMeshName, cancellationToken);

            var commandByteMeshPassword = new byte[] { MeshOpcode.PAIR_PASS }.Concat(encryptedMeshPassword).ToArray();
            await Connection.WritePairAsync(commandByteMeshPassword, cancellationToken);
            
            var commandByteLtk = new byte[] { MeshOpcode.PAIR_LTK }.Concat(encryptedLtk).ToArray();
            await Connection.WritePairAsync(commandByteLtk, cancellationToken);

            // The expected confirmation is the byte-wise XOR of the padded name, the padded
            // password and the LTK, encrypted with the session key. Example: name byte 0x41,
            // password byte 0x31 and LTK byte 0x00 give 0x41 ^ 0x31 ^ 0x00 = 0x70. Past the end of
            // both strings, only the LTK byte remains.
            var secretDecrypted = new byte[16];
            for (int i = 0; i < 16; ++i)
            {
                secretDecrypted[i] = (byte)(meshNameBytes[i] ^ meshPasswordBytes[i] ^ ltk[i]);
            }
            
            var encryptedSecret = MeshCrypto.Encrypt(secretDecrypted, SessionKey);

            // The reply must be PAIR_CONFIRM followed by 16 bytes. A different opcode throws; a
            // short or different payload makes the method return false.
            var configSetResponseReader = new BinaryReader(new MemoryStream(await Connection.ReadPairAsync(cancellationToken)));
            if (configSetResponseReader.ReadByte() != MeshOpcode.PAIR_CONFIRM)
            {
                throw new Exception("Invalid response opcode.");
            }
            return configSetResponseReader.ReadBytes(16).SequenceEqual(encryptedSecret);
        }

        /// <summary>
        /// Sends one command and waits for the lock first, so calls are sent one after another. If
        /// the token is cancelled during that wait, it throws before the try block, so the lock is
        /// not released because it was never taken.
        /// </summary>
        public async Task SendCommandAsync(MeshCommand command, CancellationToken cancellationToken = default(CancellationToken))
        {
            await sendCommandLock.WaitAsync(cancellationToken);
            try
            {
                // The same SequenceNumber value is read for the command body and for the IV. Both
                // must use one number, and the lock keeps another send from changing it between
                // the two reads.
                var blbRawCommand = command.ToByteArray(SequenceNumber);
                var serverIV = MeshCrypto.GenerateServerIV(Connection.MacAddress, SequenceNumber);
                var blbEncryptedCommand = MeshCrypto.EncryptCommand(blbRawCommand, SessionKey, serverIV);

                // The counter moves on before the write, so a command that times out or fails
                // still uses up its number and the next command never reuses that number or its
                // IV.
                SequenceNumber++;

                // The write is raced against a fixed 500 ms delay. The delay does not watch the
                // cancellation token, and a write that loses the race is not cancelled but left
                // running.
                var task = Connection.WriteCommandAsync(blbEncryptedCommand, cancellationToken);
                await Task.WhenAny(task, Task.Delay(WriteTimeout));

                // If the delay wins, the caller gets a TimeoutException even if the write finishes
                // later.
                if (!task.IsCompleted)
                {
                    throw new TimeoutException();
                }

                // Awaiting the finished write rethrows any exception or cancellation it ended
                // with.
                await task;
            }
            finally
            {
                // Released in finally so a timeout or a failed write does not block later sends.
                sendCommandLock.Release();
            }
        }

        /// <summary>
        /// Handles each notification from the connection. The client IV comes from the MAC address
        /// and the notification bytes themselves, and the decrypted bytes are parsed once as a
        /// MeshCommand to read the vendor id. A vendor id that matches no case is ignored without
        /// raising anything.
        /// </summary>
        private void Connection_NotifyUpdated(object sender, NotifyUpdatedEventArgs e)
        {
            // Everything, including the typed-event handlers run by the Process methods, sits
            // inside this try, so no exception goes back to the connection that raised the
            // notification.
            try
            {
                // The raw notification value is passed to both the IV builder and the decryptor.
                var blbNotifyValue = e.Value;
                var blbClientIV = MeshCrypto.GenerateClientIV(Connection.MacAddress, blbNotifyValue);
                var blbRawCommand = MeshCrypto.DecryptCommand(blbNotifyValue, SessionKey, blbClientIV);
                // Only the vendor id and opcode of this parsed command are used. Each response
                // type is built again from the same raw bytes further on.
                var command = new MeshCommand(blbRawCommand);

                switch (command.VendorId)
                {
                    case MeshOpcode.LGT_VENDOR_ID:
                        ProcessLgt(command, blbRawCommand);
                        break;

                    case MeshOpcode.BS_VENDOR_ID:
                        ProcessKmBase(command, blbRawCommand);
                        break;

                    case MeshOpcode.LT_VENDOR_ID:
                        ProcessKmLight(command, blbRawCommand);
                        break;

                    case MeshOpcode.LI_VENDOR_ID:
                        ProcessKmLightInterface(command, blbRawCommand);
                        break;

                    case MeshOpcode.DL_VENDOR_ID:
                        ProcessKmDaliLightInterface(command, blbRawCommand);
                        break;

                    case MeshOpcode.SW_VENDOR_ID:
                        ProcessKmSwitch(command, blbRawCommand);
                        break;

                    case MeshOpcode.ST_VENDOR_ID:
                        ProcessKmStatistics(command, blbRawCommand);
                        break;

                    case MeshOpcode.MS_VENDOR_ID:
                        ProcessKmMotionSensor(command, blbRawCommand);
                        break;

                    case MeshOpcode.LS_VENDOR_ID:
                        ProcessKmLuminanceSensor(command, blbRawCommand);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Without a ReceiveExceptionRaised subscriber, the exception is dropped.
                ReceiveExceptionRaised?.Invoke(this, new ErrorEventArgs(ex));

                return;
            }
        }

        /// <summary>
        /// Handles the LGT vendor opcodes. Unlike the other Process methods, the OTA and
        /// online-status cases parse the payload even when no one listens to the resulting event.
        /// </summary>
        private void ProcessLgt(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.LGT_CMD_MESH_OTA_READ_RSP:
                    {
                        // The general OTA response is parsed only to read QueryType. The matching
                        // specific type is then built from the same bytes, and any other query
                        // type raises nothing.
                        var otaQuery = new Command.MeshOtaQueryResponseCommand(rawCommand);

                        switch (otaQuery.QueryType)
                        {
                            case Command.MeshOtaQueryType.Version:
                                MeshOtaVersionQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MeshOtaVersionQueryResponseCommand>(new Command.MeshOtaVersionQueryResponseCommand(rawCommand)));
                                break;
                            case Command.MeshOtaQueryType.State:
                                MeshOtaStateQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MeshOtaStateQueryResponseCommand>(new Command.MeshOtaStateQueryResponseCommand(rawCommand)));
                                break;
                        }
                    }
                    break;

                case MeshOpcode.LGT_CMD_DEVICE_STATUS_RESPONSE:
                    DeviceStatusResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DeviceStatusResponseCommand>(new Command.DeviceStatusResponseCommand(rawCommand)));
                    break;

                // An online-status notification has two device slots, Device1 and Device2, and
                // each is reported on its own. Device1 is always raised before Device2.
                case MeshOpcode.LGT_CMD_DEVICE_ONLINE_STATUS:
                    var status = new Command.DeviceOnlineStatusCommand(rawCommand);

                    // A slot whose Address is 0 is skipped, so a notification with both addresses
                    // at 0 raises no event.
                    if (status.Device1.Address != 0)
                    {
                        DeviceOnlineStatusReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DeviceOnlineStatusCommand.DeviceInformation>(status.Device1));
                    }

                    if (status.Device2.Address != 0)
                    {
                        DeviceOnlineStatusReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DeviceOnlineStatusCommand.DeviceInformation>(status.Device2));
                    }
                    break;
            }
        }

        /// <summary>
        /// Routes BS vendor opcodes to their events, one case per response type. An opcode not
        /// listed is ignored. A response type is parsed only when its event has a subscriber, so a
        /// malformed payload nobody listens to raises no error.
        /// </summary>
        private void ProcessKmBase(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.BS_CMD_PROPERTY_QUERY_RESPONSE:
                    BsPropertyQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsPropertyQueryResponseCommand>(new Command.BsPropertyQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_CONTROL_RESPONSE:
                    BsControlResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsControlResponseCommand>(new Command.BsControlResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_SCAN_RESPONSE:
                    BsScanResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsScanResponseCommand>(new Command.BsScanResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_PING_RESPONSE:
                    BsPingResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsPingResponseCommand>(new Command.BsPingResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_PROPERTY_SET_RESPONSE:
                    BsPropertySetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsPropertySetResponseCommand>(new Command.BsPropertySetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_CONFIG_QUERY_RESPONSE:
                    BsConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsConfigQueryResponseCommand>(new Command.BsConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_CONFIG_SET_RESPONSE:
                    BsConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsConfigSetResponseCommand>(new Command.BsConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_CONFIG_VALIDATE_RESPONSE:
                    BsConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsConfigValidateResponseCommand>(new Command.BsConfigValidateResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_MESHADDR_SET_RESPONSE:
                    BsMeshAddressSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsMeshAddressSetResponseCommand>(new Command.BsMeshAddressSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_MESHINFO_SET_RESPONSE:
                    BsMeshInformationSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsMeshInformationSetResponseCommand>(new Command.BsMeshInformationSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_KICKOUT_RESPONSE:
                    BsKickoutResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsKickoutResponseCommand>(new Command.BsKickoutResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_GROUP_CONFIG_RESPONSE:
                    BsGroupConfigResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsGroupConfigResponseCommand>(new Command.BsGroupConfigResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.BS_CMD_GROUP_QUERY_RESPONSE:
                    BsGroupQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.BsGroupQueryResponseCommand>(new Command.BsGroupQueryResponseCommand(rawCommand)));
                    break;

            }
        }

        /// <summary>
        /// Routes the three LT configuration replies (query, set, validate) to their events. Other
        /// opcodes are ignored.
        /// </summary>
        private void ProcessKmLight(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.LT_CMD_CONFIG_QUERY_RESPONSE:
                    LtConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LtConfigQueryResponseCommand>(new Command.LtConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LT_CMD_CONFIG_SET_RESPONSE:
                    LtConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LtConfigSetResponseCommand>(new Command.LtConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LT_CMD_CONFIG_VALIDATE_RESPONSE:
                    LtConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LtConfigValidateResponseCommand>(new Command.LtConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the three LI configuration replies to their events. Other opcodes are ignored.
        /// </summary>
        private void ProcessKmLightInterface(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.LI_CMD_CONFIG_QUERY_RESPONSE:
                    LiConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LiConfigQueryResponseCommand>(new Command.LiConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LI_CMD_CONFIG_SET_RESPONSE:
                    LiConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LiConfigSetResponseCommand>(new Command.LiConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LI_CMD_CONFIG_VALIDATE_RESPONSE:
                    LiConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LiConfigValidateResponseCommand>(new Command.LiConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the DL property and configuration replies to their events. Other opcodes are
        /// ignored.
        /// </summary>
        private void ProcessKmDaliLightInterface(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.DL_CMD_PROPERTY_QUERY_RESPONSE:
                    DlPropertyQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DlPropertyQueryResponseCommand>(new Command.DlPropertyQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.DL_CMD_PROPERTY_SET_RESPONSE:
                    DlPropertySetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DlPropertySetResponseCommand>(new Command.DlPropertySetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.DL_CMD_CONFIG_QUERY_RESPONSE:
                    DlConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DlConfigQueryResponseCommand>(new Command.DlConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.DL_CMD_CONFIG_SET_RESPONSE:
                    DlConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DlConfigSetResponseCommand>(new Command.DlConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.DL_CMD_CONFIG_VALIDATE_RESPONSE:
                    DlConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.DlConfigValidateResponseCommand>(new Command.DlConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the SW property and configuration replies to their events. Other opcodes are
        /// ignored.
        /// </summary>
        private void ProcessKmSwitch(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.SW_CMD_PROPERTY_QUERY_RESPONSE:
                    SwPropertyQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.SwPropertyQueryResponseCommand>(new Command.SwPropertyQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.SW_CMD_PROPERTY_SET_RESPONSE:
                    SwPropertySetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.SwPropertySetResponseCommand>(new Command.SwPropertySetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.SW_CMD_CONFIG_QUERY_RESPONSE:
                    SwConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.SwConfigQueryResponseCommand>(new Command.SwConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.SW_CMD_CONFIG_SET_RESPONSE:
                    SwConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.SwConfigSetResponseCommand>(new Command.SwConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.SW_CMD_CONFIG_VALIDATE_RESPONSE:
                    SwConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.SwConfigValidateResponseCommand>(new Command.SwConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the four ST replies (snapshot, count, get, compute) to their events. Other
        /// opcodes are ignored.
        /// </summary>
        private void ProcessKmStatistics(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.ST_CMD_SNAPSHOT_RESPONSE:
                    StSnapshotResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.StSnapshotResponseCommand>(new Command.StSnapshotResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.ST_CMD_COUNT_RESPONSE:
                    StCountResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.StCountResponseCommand>(new Command.StCountResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.ST_CMD_GET_RESPONSE:
                    StGetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.StGetResponseCommand>(new Command.StGetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.ST_CMD_COMPUTE_RESPONSE:
                    StComputeResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.StComputeResponseCommand>(new Command.StComputeResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the MS property and configuration replies to their events. Other opcodes are
        /// ignored.
        /// </summary>
        private void ProcessKmMotionSensor(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.MS_CMD_PROPERTY_QUERY_RESPONSE:
                    MsPropertyQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MsPropertyQueryResponseCommand>(new Command.MsPropertyQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.MS_CMD_PROPERTY_SET_RESPONSE:
                    MsPropertySetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MsPropertySetResponseCommand>(new Command.MsPropertySetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.MS_CMD_CONFIG_QUERY_RESPONSE:
                    MsConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MsConfigQueryResponseCommand>(new Command.MsConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.MS_CMD_CONFIG_SET_RESPONSE:
                    MsConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MsConfigSetResponseCommand>(new Command.MsConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.MS_CMD_CONFIG_VALIDATE_RESPONSE:
                    MsConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.MsConfigValidateResponseCommand>(new Command.MsConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }

        /// <summary>
        /// Routes the LS property and configuration replies to their events. Other opcodes are
        /// ignored. As in every Process method, a handler's exception goes up to
        /// Connection_NotifyUpdated and comes out as ReceiveExceptionRaised.
        /// </summary>
        private void ProcessKmLuminanceSensor(MeshCommand command, byte[] rawCommand)
        {
            switch (command.Opcode)
            {
                case MeshOpcode.LS_CMD_PROPERTY_QUERY_RESPONSE:
                    LsPropertyQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LsPropertyQueryResponseCommand>(new Command.LsPropertyQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LS_CMD_PROPERTY_SET_RESPONSE:
                    LsPropertySetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LsPropertySetResponseCommand>(new Command.LsPropertySetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LS_CMD_CONFIG_QUERY_RESPONSE:
                    LsConfigQueryResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LsConfigQueryResponseCommand>(new Command.LsConfigQueryResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LS_CMD_CONFIG_SET_RESPONSE:
                    LsConfigSetResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LsConfigSetResponseCommand>(new Command.LsConfigSetResponseCommand(rawCommand)));
                    break;
                case MeshOpcode.LS_CMD_CONFIG_VALIDATE_RESPONSE:
                    LsConfigValidateResponseReceived?.Invoke(this, new ResponseReceivedEventArgs<Command.LsConfigValidateResponseCommand>(new Command.LsConfigValidateResponseCommand(rawCommand)));
                    break;
            }
        }
    }
}
