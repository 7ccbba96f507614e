#:project ../src/Cmd_OTA_Tools.csproj
// A caller of the driver: reads the module's version and sets its volume.
// Run: dotnet run examples/driver.cs -- <port>
using System;
using System.Text;
using System.Threading;
using ringbuff;
using serialutils;
using VB_FIFO;
using vb7014;

var ringBuff = new RingBuff(VB7014Constants.AT_CMD_RINGBUFF_SIZE);
var uart = new SerialUtils(ringBuff);
uart.SetBaud(2000000);
uart.SetPortName(args[0]);
string err = uart.OpenSerial();
if (err.Length != 0)
{
    Console.WriteLine("打开串口失败：" + err);
    return;
}
var module = new VB7014(uart, ringBuff, new Vb6824Fifo(true));

module.ReadVersion();
Thread.Sleep(500);
Console.WriteLine("Version field: " + Encoding.ASCII.GetString(module.VB7014Fifo.Version).TrimEnd('\0'));

module.SetVolume(128);
Thread.Sleep(100);
module.Stop();
uart.CloseSerial();
