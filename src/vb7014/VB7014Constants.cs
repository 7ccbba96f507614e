/*
 * Defines the values of a serial frame protocol: the header bytes 0x55 and 0xAA, two-byte header,
 * length and command field sizes, and the command codes. AtUartState lists receive stages in the
 * order header, length, command, data and checksum.
 */
namespace vb7014
{
    public static class VB7014Constants
    {
        // 帧头常量
        public const byte Header1 = 0x55; // 0b01010101
        public const byte Header2 = 0xAA; // 0b10101010

        // 命令常量
        public const ushort MicRecord = 0x2080; // 0b0010000010000000
        public const ushort ASR = 0x0180;       // 0b0000000110000000
        public const ushort AudioPlay = 0x2081; // 0b0010000010000001
        public const ushort Recordstop = 0x0201; // 0b0000001000000001 end
        public const ushort VolumeSet = 0x0203; // 0b0000001000000011
        public const ushort OTA_Mode = 0x0205;   // 0b0000001000000101
        /// <summary>
        /// Each acknowledgement code keeps the low byte of its request and has 0x01 in place of the
        /// high byte 0x02, as in OTA_Mode 0x0205 and OTA_Mode_Ack 0x0105.
        /// </summary>
        public const ushort OTA_Mode_Ack = 0x0105; // 0b0000000100000101
        public const ushort version_cmd = 0x0207;   // 0b0000001000000111
        public const ushort version_ack = 0x0107;   // 0b0000000100000111
        public const ushort factory_test = 0x0208; // 0b0000001000001000
        public const ushort factory_energy = 0x2088; // 0b0010000010001000
        public const ushort send_ota_len = 0x0218; // 0b0000001000011000
        public const ushort send_ota_data = 0x0219; // 0b0000001000011001
        public const ushort read_ota_data = 0x011A; // 0b0000000100011010
        public const ushort uart_ota_result = 0x011B; // 0b0000000100011011
        public const ushort wake_up = 0x02FE;  // 0b0000001011111110
        public const ushort wake_up_ack = 0x01FE;  // 0b0000000111111110
        
        // 长度常量
        public const int Header_len = 2;
        public const int data_len = 2;
        public const int cmd_len = 2;
        public const int OPUS_LENS = 40;
        public const int AT_CMD_RINGBUFF_SIZE = 2048;
        public const int AIIO_AT_CMD_MAX_LEN = 2048;
        public const int AUDIO_7014_PACKAGE_LEN = 320;
    }

    /// <summary>
    /// Declared in the order a receiver meets a frame's parts. The enum's default value is
    /// UartNoFindHeader.
    /// </summary>
    public enum AtUartState
    {
        UartNoFindHeader,
        UartFindHeader,
        UartFindLen,
        UartFindCmd,
        UardFindData,
        UartFindChecksum,
    }
}
