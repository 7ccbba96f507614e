// Stand-in for the VB7014 voice module, for machines that have neither the module nor a serial port.
// It opens a pseudo-terminal, whose other side the tool opens as its serial port, and answers the
// tool's frames as the module does: OTA by block requests with a CRC check, the version text, and a
// line printed for every other command.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace modulestandin
{
    public class ModuleStandIn : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private const int BlockSize = 1024;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly int _fd;
        private readonly byte[] _versionText;
        private readonly List<byte> _rx = new List<byte>();
        private volatile bool _running = true;
        private uint _announcedCrc;
        private int _nextAddr;

        /// <summary>The path the tool opens as its serial port.</summary>
        public string PortPath { get; }
        /// <summary>The firmware image received by the last OTA, sized by the announced length.</summary>
        public byte[] Image { get; private set; }
        /// <summary>Every well-formed frame received: its command and data.</summary>
        public ConcurrentQueue<(ushort Cmd, byte[] Data)> Commands { get; } = new ConcurrentQueue<(ushort Cmd, byte[] Data)>();

        public ModuleStandIn(string versionText)
        {
            _versionText = Encoding.ASCII.GetBytes(versionText);
            _fd = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0)
                throw new InvalidOperationException("pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            PortPath = Marshal.PtrToStringAnsi(ptsname(_fd));
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var module = new ModuleStandIn(string.Join(" ", args));
            Console.WriteLine(module.PortPath);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _running = false;
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            while (_running)
            {
                // Fails with EAGAIN while nothing is waiting, and with EIO while nobody has the port open.
                long n = read(_fd, buf, buf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(2);
                    continue;
                }
                for (int i = 0; i < n; i++)
                    _rx.Add(buf[i]);
                ParseFrames();
            }
            close(_fd);
        }

        // Frame: 0x55 0xAA, 2-byte big-endian length, 2-byte big-endian command, data, then the sum of
        // all bytes before it as the checksum.
        private void ParseFrames()
        {
            while (true)
            {
                int start = 0;
                while (start + 1 < _rx.Count && !(_rx[start] == 0x55 && _rx[start + 1] == 0xAA))
                    start++;
                _rx.RemoveRange(0, start);
                if (_rx.Count < 6)
                    return;
                int len = (_rx[2] << 8) | _rx[3];
                if (_rx.Count < 6 + len + 1)
                    return;
                byte[] frame = _rx.GetRange(0, 6 + len + 1).ToArray();
                ushort cmd = (ushort)((frame[4] << 8) | frame[5]);
                byte[] data = new byte[len];
                Array.Copy(frame, 6, data, 0, len);
                if (Frame(cmd, data)[^1] != frame[^1])
                {
                    Console.WriteLine("checksum error, frame dropped");
                    _rx.RemoveRange(0, 2);
                    continue;
                }
                _rx.RemoveRange(0, frame.Length);
                Commands.Enqueue((cmd, data));
                Handle(cmd, data);
            }
        }

        private void Handle(ushort cmd, byte[] data)
        {
            switch (cmd)
            {
                case 0x0205 when data.Length == 1 && data[0] == 1:
                    Console.WriteLine("enter OTA");
                    Send(0x0105, new byte[0]);
                    break;
                case 0x0205 when data.Length == 1 && data[0] == 0:
                    Console.WriteLine("reset");
                    break;
                case 0x0218 when data.Length >= 6:
                    Image = new byte[LittleEndian(data, 0, 4)];
                    _announcedCrc = LittleEndian(data, 4, 2);
                    _nextAddr = 0;
                    Console.WriteLine($"OTA: length {Image.Length}, CRC {_announcedCrc:X4}");
                    RequestNextBlock();
                    break;
                case 0x0219 when data.Length >= 8 && Image != null:
                    int addr = (int)LittleEndian(data, 0, 4);
                    int len = (int)LittleEndian(data, 4, 4);
                    Array.Copy(data, 8, Image, addr, Math.Min(len, Math.Min(data.Length - 8, Image.Length - addr)));
                    _nextAddr = addr + len;
                    RequestNextBlock();
                    break;
                case 0x0207:
                    Send(0x0107, _versionText);
                    break;
                default:
                    Console.WriteLine($"command 0x{cmd:X4} data {Convert.ToHexString(data)}");
                    break;
            }
        }

        // Asks for the next block of at most 1024 bytes, or, when all are in, answers the result.
        private void RequestNextBlock()
        {
            if (_nextAddr < Image.Length)
            {
                int len = Math.Min(BlockSize, Image.Length - _nextAddr);
                byte[] req = new byte[8];
                BitConverter.TryWriteBytes(new Span<byte>(req, 0, 4), _nextAddr);
                BitConverter.TryWriteBytes(new Span<byte>(req, 4, 4), len);
                Send(0x011A, req);
                return;
            }
            ushort crc = Crc16Ccitt(Image);
            Console.WriteLine($"OTA: received {Image.Length} bytes, CRC {crc:X4}, " + (crc == _announcedCrc ? "ok" : "mismatch"));
            Send(0x011B, new byte[] { (byte)(crc == _announcedCrc ? 0 : 1) });
        }

        private void Send(ushort cmd, byte[] data)
        {
            byte[] frame = Frame(cmd, data);
            write(_fd, frame, frame.Length);
        }

        /// <summary>A frame as the module sends it, with the right checksum.</summary>
        public static byte[] Frame(ushort cmd, byte[] data)
        {
            byte[] frame = new byte[6 + data.Length + 1];
            frame[0] = 0x55;
            frame[1] = 0xAA;
            frame[2] = (byte)(data.Length >> 8);
            frame[3] = (byte)data.Length;
            frame[4] = (byte)(cmd >> 8);
            frame[5] = (byte)cmd;
            data.CopyTo(frame, 6);
            for (int i = 0; i < frame.Length - 1; i++)
                frame[frame.Length - 1] += frame[i];
            return frame;
        }

        private static uint LittleEndian(byte[] data, int offset, int count)
        {
            uint value = 0;
            for (int i = count - 1; i >= 0; i--)
                value = (value << 8) | data[offset + i];
            return value;
        }

        // CRC16-CCITT, XMODEM form: initial value 0, polynomial 0x1021, no reflection, no final XOR.
        private static ushort Crc16Ccitt(byte[] data)
        {
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
