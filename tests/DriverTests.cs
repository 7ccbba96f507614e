/*
 * Drives VB7014 through the same chain the command line builds, with a ModuleStandIn
 * pseudo-terminal as the module. The version request must fill the seven fields, and each control
 * command must reach the module with the expected command code and data. Stop must end the parsing
 * task. One test skips the serial port and pushes bytes straight into the RingBuff to exercise the
 * frame parser. The firmware file helpers are checked on a known 9-byte file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using modulestandin;
using ringbuff;
using serialutils;
using VB_FIFO;
using vb7014;
using Xunit;

// The driver joined as the command line joins it: RingBuff -> SerialUtils -> open port -> VB7014.
public class DriverTests
{
    /// <summary>
    /// The steps follow the driver example: 2000000 baud, an open that must return "", then VB7014
    /// built on the open port.
    /// </summary>
    private static VB7014 Open(ModuleStandIn module, RingBuff ringBuff, out SerialUtils uart)
    {
        uart = new SerialUtils(ringBuff);
        uart.SetBaud(2000000);
        uart.SetPortName(module.PortPath);
        Assert.Equal("", uart.OpenSerial());
        return new VB7014(uart, ringBuff, new Vb6824Fifo(true));
    }

    /// <summary>
    /// Polls up to 500 × 10 ms, about 5 s, then asserts once more, so a timeout fails the test.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        Assert.True(condition());
    }

    /// <summary>
    /// Fields are fixed-size buffers padded with NUL; Chip is 7 bytes, so "VB7014" leaves one zero
    /// to trim.
    /// </summary>
    private static string Text(byte[] field) => Encoding.ASCII.GetString(field).TrimEnd('\0');

    [Fact]
    public void ReadVersionFillsTheVersionFields()
    {
        using var module = new ModuleStandIn("hello ACME speaker box zh 1.2.3 VB7014");
        var vb = Open(module, new RingBuff(VB7014Constants.AT_CMD_RINGBUFF_SIZE), out var uart);
        vb.ReadVersion();
        // Chip is the last word of the answer, so the test waits until it is non-empty.
        WaitFor(() => Text(vb.VB7014Fifo.Chip) != "");
        var fifo = vb.VB7014Fifo;
        Assert.Equal(new[] { "hello", "ACME", "speaker", "box", "zh", "1.2.3", "VB7014" },
            new[] { fifo.WakeWord, fifo.Manufacturer, fifo.ClassName, fifo.ProductName, fifo.Language, fifo.Version, fifo.Chip }.Select(Text));
        uart.CloseSerial();
    }

    [Fact]
    public void ControlCommandsReachTheModuleAndStopEndsTheReceiveTask()
    {
        using var module = new ModuleStandIn("");
        var ringBuff = new RingBuff(VB7014Constants.AT_CMD_RINGBUFF_SIZE);
        var vb = Open(module, ringBuff, out var uart);
        vb.RecordStop();
        vb.SetVolume(200);
        vb.PlayAudio(new byte[] { 9, 8, 7 }, 3);
        vb.RstModule();
        vb.EnterFactoryMode();
        vb.ExitFactoryMode();
        vb.WakeUp(5);
        // Commands records every frame with a good checksum, in arrival order, so seven entries
        // means all seven calls arrived.
        WaitFor(() => module.Commands.Count == 7);
        // Each entry is command:data in hex. SetVolume(200) gives 0203:C8 because 200 is 0xC8,
        // RecordStop sends no data, and RstModule is 0205 with 00, which the module prints as
        // reset.
        Assert.Equal(new[] { "0201:", "0203:C8", "2081:090807", "0205:00", "0208:01", "0208:00", "02FE:05" },
            module.Commands.Select(c => $"{c.Cmd:X4}:{Convert.ToHexString(c.Data)}"));

        vb.Stop();
        Thread.Sleep(100);
        // With the task stopped, nothing pops, so this single byte must still be in the ring 100
        // ms later.
        ringBuff.PushData(new byte[] { 0x55 }, 1);
        Thread.Sleep(100);
        Assert.Equal(1, ringBuff.GetSize());
        uart.CloseSerial();
    }

    [Fact]
    public void ParserSkipsBytesBeforeTheHeaderAndDropsFramesTooLongOrWithAWrongChecksum()
    {
        var ringBuff = new RingBuff(VB7014Constants.AT_CMD_RINGBUFF_SIZE);
        // The SerialUtils is never opened; bytes go into the ring directly, so only the parser is
        // under test.
        var vb = new VB7014(new SerialUtils(ringBuff), ringBuff, new Vb6824Fifo(true));
        // A length of 2042 with its header and checksum does not fit the 2048-byte frame buffer.
        ringBuff.PushData(new byte[] { 0x55, 0xAA, 0x07, 0xFA, 0x01, 0x07 }, 6);
        // The 6-byte header announces 0x07FA = 2042 data bytes. It must be taken out of the ring
        // rather than left waiting for a frame that cannot fit.
        WaitFor(() => ringBuff.GetSize() == 0);
        // These zero bytes would be the rest of that frame, and they must also be taken out.
        ringBuff.PushData(new byte[2043], 2043);
        WaitFor(() => ringBuff.GetSize() == 0);
        byte[] badResult = ModuleStandIn.Frame(0x011B, new byte[] { 0 });
        // Adding one to the checksum makes an OK result frame (data 0) invalid. otaSuccess staying
        // false later shows it was dropped.
        badResult[^1]++;
        // The leading junk includes a lone 0x55 not followed by 0xAA, before the bad frame.
        byte[] bytes = new byte[] { 0x01, 0x55, 0x02 }
            .Concat(badResult)
            .Concat(ModuleStandIn.Frame(0x0107, Encoding.ASCII.GetBytes("hi A B C zh 2.0 VB7014"))).ToArray();
        ringBuff.PushData(bytes, bytes.Length);

        // The version frame after the bad one must still be parsed.
        WaitFor(() => Text(vb.VB7014Fifo.Chip) != "");
        Assert.Equal("hi", Text(vb.VB7014Fifo.WakeWord));
        Assert.False(vb.otaSuccess);
        vb.Stop();
    }

    [Fact]
    public void FirmwareFileHelpers()
    {
        var fifo = new Vb6824Fifo(true);
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "123456789");
        // Read-only means every helper below must open the file for reading only.
        File.SetAttributes(path, FileAttributes.ReadOnly);

        // 9 bytes become 8 hex digits.
        Assert.Equal("00000009", fifo.GetFileLenght(path));
        // "123456789" is the usual CRC check string; its CRC16-CCITT in XMODEM form is 0x31C3, and
        // its MD5 is the value on the next line.
        Assert.Equal("31C3", fifo.GetFileCRC16CCITT(path));
        Assert.Equal("25F9E794323B453885F5181F1B624D0B", fifo.GetFileMD5(path));
        // 10 bytes are asked for from offset 7, but only "89" remains, so 2 bytes come back.
        Assert.Equal("89", Encoding.ASCII.GetString(fifo.ReadFixedLengthFromPosition(path, 7, 10)));
        // The running program's own file cannot be opened for writing, not even by root.
        Assert.Equal(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Environment.ProcessPath))), fifo.GetFileMD5(Environment.ProcessPath));
    }
}
