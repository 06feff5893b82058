/*
 * Holds the mesh protocol's numeric identifiers as constants: 16-bit vendor IDs for each device
 * family and 8-bit command codes. Every response code that has a matching request is that request
 * plus one; for example, BS_CMD_SCAN_REQUEST 0xFA is answered with 0xFB. The same byte is reused
 * across families; for example, 0xF4 to 0xF9 mean config query, set and validate in the BS, LT,
 * LI, DL, SW, MS and LS groups. A command byte is therefore unambiguous only together with its
 * vendor ID. The pairing region defines no vendor ID.
 */
namespace Syrivan.BradeFen
{
    public static class MeshOpcode
    {
        #region Pairing

        /// <summary>
        /// The encryption exchange uses 0x0C for the request, 0x0D for success and 0x0E for
        /// failure, separate from the 0x04 to 0x07 join codes below.
        /// </summary>
        public const byte PAIR_ENC_REQ = 0x0C;

        /// <summary>
        /// 블루투스 장치와의 페어링을 성공적으로 완료하였을 때 송신한다
        /// </summary>
        public const byte PAIR_ENC_RSP = 0x0D;

        /// <summary>
        /// 블루투스 장치와의 페어링에 실패했을 경우 송신한다
        /// </summary>
        public const byte PAIR_ENC_FAIL = 0x0E;

        /// <summary>
        /// 메쉬 네트워크에 참가하기 위해 네트워크 이름을 전송하기 위하여 송신한다
        /// </summary>
        public const byte PAIR_NETWORK_NAME = 0x04;

        /// <summary>
        /// 메쉬 네트워크에 참가하기 위해 네트워크 암호를 전송하기 위하여 송신한다
        /// </summary>
        public const byte PAIR_PASS = 0x05;

        /// <summary>
        /// 메쉬 네트워크 암호화를 위해 장치로부터 수신한 데이터를 메쉬 네트워크로 전송하기 위하여 송신한다
        /// </summary>
        public const byte PAIR_LTK = 0x06;

        /// <summary>
        /// 메쉬 네트워크에 참가하기 위해 랜덤 ID를 전송하기 위하여 송신한다
        /// </summary>
        public const byte PAIR_CONFIRM = 0x07;
        #endregion


        #region Lighting
        /// <summary>
        /// This is a ushort, unlike the byte command codes, and it differs from every other vendor
        /// ID in this class.
        /// </summary>
        public const ushort LGT_VENDOR_ID = 0x0211;

        /// <summary>
        /// OTA read request 0xC7 is answered by 0xC8.
        /// </summary>
        public const byte LGT_CMD_MESH_OTA_READ = 0xC7;
        public const byte LGT_CMD_MESH_OTA_READ_RSP = 0xC8;

        /// <summary>
        /// Status request 0xDA pairs with response 0xDB; ONLINE_STATUS 0xDC has no matching request
        /// code.
        /// </summary>
        public const byte LGT_CMD_DEVICE_STATUS_REQUEST = 0xDA;
        public const byte LGT_CMD_DEVICE_STATUS_RESPONSE = 0xDB;
        public const byte LGT_CMD_DEVICE_ONLINE_STATUS = 0xDC;

        /// <summary>
        /// No response constant exists for reboot, and its byte 0xF0 is reused by other families,
        /// for example ST_CMD_RESET.
        /// </summary>
        public const byte LGT_CMD_REBOOT = 0xF0;
        #endregion


        #region Blusso Switch
        /// <summary>
        /// The BS commands below span 0xC3 to 0xFF, and the ping response takes 0xFF, the largest
        /// byte value.
        /// </summary>
        public const ushort BS_VENDOR_ID = 0x4D81;

        public const byte BS_CMD_SCAN_REQUEST = 0xFA;
        public const byte BS_CMD_SCAN_RESPONSE = 0xFB;

        public const byte BS_CMD_PING_REQUEST = 0xFE;
        public const byte BS_CMD_PING_RESPONSE = 0xFF;

        /// <summary>
        /// Property set 0xFC/0xFD and property query 0xC3/0xC4 are not adjacent, unlike the layout
        /// in the DL, SW, MS and LS groups.
        /// </summary>
        public const byte BS_CMD_PROPERTY_SET_REQUEST = 0xFC;
        public const byte BS_CMD_PROPERTY_SET_RESPONSE = 0xFD;

        public const byte BS_CMD_PROPERTY_QUERY_REQUEST = 0xC3;
        public const byte BS_CMD_PROPERTY_QUERY_RESPONSE = 0xC4;

        /// <summary>
        /// Config query, set and validate use 0xF4 to 0xF9 here exactly as in the LT, LI, DL, SW,
        /// MS and LS groups.
        /// </summary>
        public const byte BS_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte BS_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte BS_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte BS_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte BS_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte BS_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;

        /// <summary>
        /// Control, action and priority codes run from 0xD0 to 0xD4; priority set alone has no
        /// response code.
        /// </summary>
        public const byte BS_CMD_CONTROL_REQUEST = 0xD0;
        public const byte BS_CMD_CONTROL_RESPONSE = 0xD1;

        public const byte BS_CMD_ACTION_REQUEST = 0xD2;
        public const byte BS_CMD_ACTION_RESPONSE = 0xD3;

        public const byte BS_CMD_PRIORITY_SET = 0xD4;

        /// <summary>
        /// Mesh address, mesh info and kickout take 0xE1 to 0xE6 as three request and response
        /// pairs.
        /// </summary>
        public const byte BS_CMD_MESHADDR_SET_REQUEST = 0xE1;
        public const byte BS_CMD_MESHADDR_SET_RESPONSE = 0xE2;

        public const byte BS_CMD_MESHINFO_SET_REQUEST = 0xE3;
        public const byte BS_CMD_MESHINFO_SET_RESPONSE = 0xE4;

        public const byte BS_CMD_KICKOUT_REQUEST = 0xE5;
        public const byte BS_CMD_KICKOUT_RESPONSE = 0xE6;

        /// <summary>
        /// Group config and query use 0xF0 to 0xF3, the same bytes that DL, SW, MS and LS use for
        /// property query and set.
        /// </summary>
        public const byte BS_CMD_GROUP_CONFIG_REQUEST = 0xF0;
        public const byte BS_CMD_GROUP_CONFIG_RESPONSE = 0xF1;

        public const byte BS_CMD_GROUP_QUERY_REQUEST = 0xF2;
        public const byte BS_CMD_GROUP_QUERY_RESPONSE = 0xF3;
        #endregion


        #region Blusso Lighting Table
        /// <summary>
        /// LT defines only the config query, set and validate trio, 0xF4 to 0xF9.
        /// </summary>
        public const ushort LT_VENDOR_ID = 0x4D82;

        public const byte LT_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte LT_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte LT_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte LT_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte LT_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte LT_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion


        #region Blusso Lighting Industrial
        /// <summary>
        /// LI codes are byte for byte identical to LT's, so only the vendor ID tells them apart.
        /// </summary>
        public const ushort LI_VENDOR_ID = 0x4F81;

        public const byte LI_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte LI_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte LI_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte LI_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte LI_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte LI_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion


        #region Blusso DALI Lighting
        /// <summary>
        /// DL puts property query 0xF0/0xF1 and set 0xF2/0xF3 ahead of the shared config trio,
        /// giving ten consecutive codes from 0xF0 to 0xF9.
        /// </summary>
        public const ushort DL_VENDOR_ID = 0x4F82;

        public const byte DL_CMD_PROPERTY_QUERY_REQUEST = 0xF0;
        public const byte DL_CMD_PROPERTY_QUERY_RESPONSE = 0xF1;

        public const byte DL_CMD_PROPERTY_SET_REQUEST = 0xF2;
        public const byte DL_CMD_PROPERTY_SET_RESPONSE = 0xF3;

        public const byte DL_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte DL_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte DL_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte DL_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte DL_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte DL_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion


        #region Blusso DALI Switch
        /// <summary>
        /// SW's code layout matches DL's exactly, so only this vendor ID distinguishes a SW command
        /// from a DL one.
        /// </summary>
        public const ushort SW_VENDOR_ID = 0x4E81;

        public const byte SW_CMD_PROPERTY_QUERY_REQUEST = 0xF0;
        public const byte SW_CMD_PROPERTY_QUERY_RESPONSE = 0xF1;

        public const byte SW_CMD_PROPERTY_SET_REQUEST = 0xF2;
        public const byte SW_CMD_PROPERTY_SET_RESPONSE = 0xF3;

        public const byte SW_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte SW_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte SW_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte SW_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte SW_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte SW_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion

        #region Blusso Sensor
        /// <summary>
        /// ST gives 0xF0 to 0xF8 other meanings: reset 0xF0 has no response, followed by four
        /// request and response pairs.
        /// </summary>
        public const ushort ST_VENDOR_ID = 0x4DF0;

        public const byte ST_CMD_RESET = 0xF0;

        public const byte ST_CMD_SNAPSHOT_REQUEST = 0xF1;
        public const byte ST_CMD_SNAPSHOT_RESPONSE = 0xF2;

        public const byte ST_CMD_COUNT_REQUEST = 0xF3;
        public const byte ST_CMD_COUNT_RESPONSE = 0xF4;

        public const byte ST_CMD_GET_REQUEST = 0xF5;
        public const byte ST_CMD_GET_RESPONSE = 0xF6;

        public const byte ST_CMD_COMPUTE_REQUEST = 0xF7;
        public const byte ST_CMD_COMPUTE_RESPONSE = 0xF8;
        #endregion


        #region Blusso Motion Sensor
        /// <summary>
        /// MS and LS repeat the DL and SW layout from 0xF0 to 0xF9 unchanged under their own vendor
        /// IDs.
        /// </summary>
        public const ushort MS_VENDOR_ID = 0x4D83;

        public const byte MS_CMD_PROPERTY_QUERY_REQUEST = 0xF0;
        public const byte MS_CMD_PROPERTY_QUERY_RESPONSE = 0xF1;

        public const byte MS_CMD_PROPERTY_SET_REQUEST = 0xF2;
        public const byte MS_CMD_PROPERTY_SET_RESPONSE = 0xF3;

        public const byte MS_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte MS_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte MS_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte MS_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte MS_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte MS_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion


        #region Blusso Lux Sensor
        public const ushort LS_VENDOR_ID = 0x4D84;

        public const byte LS_CMD_PROPERTY_QUERY_REQUEST = 0xF0;
        public const byte LS_CMD_PROPERTY_QUERY_RESPONSE = 0xF1;

        public const byte LS_CMD_PROPERTY_SET_REQUEST = 0xF2;
        public const byte LS_CMD_PROPERTY_SET_RESPONSE = 0xF3;

        public const byte LS_CMD_CONFIG_QUERY_REQUEST = 0xF4;
        public const byte LS_CMD_CONFIG_QUERY_RESPONSE = 0xF5;

        public const byte LS_CMD_CONFIG_SET_REQUEST = 0xF6;
        public const byte LS_CMD_CONFIG_SET_RESPONSE = 0xF7;

        public const byte LS_CMD_CONFIG_VALIDATE_REQUEST = 0xF8;
        public const byte LS_CMD_CONFIG_VALIDATE_RESPONSE = 0xF9;
        #endregion
    }
}
