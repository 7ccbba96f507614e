using System;

namespace VB_FIFO
{
    /// <summary>
    /// The module's version answer (0x0107) as NUL-terminated byte buffers, filled by
    /// VB7014.ParseVersionAck; the buffer sizes set the maximum length of each field.
    /// </summary>
    public class VB7014Fifo
    {
        public byte[] WakeWord;
        public byte[] Manufacturer;
        public byte[] ClassName;
        public byte[] ProductName;
        public byte[] Language;
        public byte[] Version;
        public byte[] Chip;

        public VB7014Fifo(bool initArrays = true)
        {
            if (initArrays)
            {
                WakeWord = new byte[20];
                Manufacturer = new byte[50];
                ClassName = new byte[30];
                ProductName = new byte[20];
                Language = new byte[10];
                Version = new byte[10];
                Chip = new byte[7];
            }
            else
            {
                // 初始化为空数组
                WakeWord = Array.Empty<byte>();
                Manufacturer = Array.Empty<byte>();
                ClassName = Array.Empty<byte>();
                ProductName = Array.Empty<byte>();
                Language = Array.Empty<byte>();
                Version = Array.Empty<byte>();
                Chip = Array.Empty<byte>();
            }
        }
    }
}
