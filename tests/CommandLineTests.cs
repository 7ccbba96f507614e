/*
 * Runs the built program as a child process with a port and a file, against a ModuleStandIn
 * pseudo-terminal. The tests check the program's console output and the image the module received.
 * The three OTA cases cover a packaged file with a matching CRC, a raw file with no header, and a
 * packaged file whose header CRC is one bit off. A last test covers argument and open errors,
 * where no module is needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using modulestandin;
using VB_FIFO;
using vb7014;
using Xunit;

// Each test runs the real program, dotnet Cmd_OTA_Tools.dll <port> <file>, against the module stand-in.
public class CommandLineTests
{
    /// <summary>
    /// These are the seven words the module returns for a version request: wake word, manufacturer,
    /// class, product, language, version and chip. Manufacturer, class, product, version and chip
    /// match the header that PackagedFile writes.
    /// </summary>
    private const string Version = "hello ACME speaker box zh 1.2.3 VB7014";

    // Holds no 0x20 byte, so its first bytes are not taken for a package header.
    private static readonly byte[] Payload = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251 + 0x21)).ToArray();

    /// <summary>
    /// stdout and stderr are joined into one string. The process is killed after 30 s, which shows
    /// up as Exited false.
    /// </summary>
    private static (string Output, bool Exited) RunTool(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The assembly that holds VB7014 is the program's own dll, so dotnet runs the real tool.
        psi.ArgumentList.Add(typeof(VB7014).Assembly.Location);
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi);
        // Both streams are read asynchronously before WaitForExit, so a child that fills a pipe
        // cannot block while the test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        bool exited = process.WaitForExit(30000);
        if (!exited)
            process.Kill(true);
        return (output.Result + error.Result, exited);
    }

    // Header "MANUFACTURER CLASS PRODUCT VERSION MD5 LENGTH CRC CHIP ", then the payload.
    private static string PackagedFile(bool rightCrc)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, Payload);
        var fifo = new Vb6824Fifo(true);
        // The CRC is taken over the payload alone, because the file holds only the payload at this
        // point. For the failing case, XOR 1 flips the lowest bit, so 31C3 would become 31C2.
        int crc = Vb6824Fifo.CalculateCrc16Ccitt(path) ^ (rightCrc ? 0 : 1);
        // Length is written as 8 hex digits (5000 gives 00001388) and the CRC as 4. The trailing
        // space ends the chip field.
        string header = $"ACME speaker box 1.2.3 {fifo.GetFileMD5(path)} {Payload.Length:X8} {crc:X4} VB7014 ";
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(header).Concat(Payload).ToArray());
        return path;
    }

    [Fact]
    public void PackagedFileIsUpdatedWithItsPayload()
    {
        using var module = new ModuleStandIn(Version);
        var (output, exited) = RunTool(module.PortPath, PackagedFile(true));
        Assert.True(exited);
        Assert.EndsWith("升级成功", output.TrimEnd());
        // The module must hold exactly the payload, which shows the header was not sent.
        Assert.Equal(Payload, module.Image);
    }

    [Fact]
    public void RawFileIsUpdatedWhole()
    {
        using var module = new ModuleStandIn(Version);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, Payload);
        var (output, exited) = RunTool(module.PortPath, path);
        Assert.True(exited);
        // Without a header, the program reports 未见OTA打包头 and sends the whole file, which here is
        // the payload.
        Assert.Contains("未见OTA打包头", output);
        Assert.EndsWith("升级成功", output.TrimEnd());
        Assert.Equal(Payload, module.Image);
    }

    [Fact]
    public void HeaderCrcThatDoesNotMatchThePayloadFails()
    {
        using var module = new ModuleStandIn(Version);
        var (output, exited) = RunTool(module.PortPath, PackagedFile(false));
        Assert.True(exited);
        Assert.EndsWith("升级失败", output.TrimEnd());
    }

    [Fact]
    public void CommandLineErrors()
    {
        // A single argument produces no output at all.
        var (output, exited) = RunTool("onlyone");
        Assert.True(exited);
        Assert.Equal("", output);

        string file = Path.GetTempFileName();
        (output, exited) = RunTool("/dev/ttyNOPE", file);
        Assert.True(exited);
        Assert.Contains("打开串口失败", output);

        (output, exited) = RunTool("/dev/ttyNOPE", file + ".missing");
        Assert.True(exited);
        Assert.Contains("失败：", output);
    }
}
