/*
 * Runs a firmware update from the command line, given a serial port name and a firmware file path.
 * It checks the file's first 512 bytes for a pack header and builds one RingBuff shared by the
 * serial wrapper and the VB7014 protocol object. It then opens the port at 2,000,000 baud, 8 data
 * bits, no parity, one stop bit, and sends the enter-OTA command. All of this runs synchronously
 * inside the constructor. OTA_Status_Task then blocks, polling the flags and read address that
 * VB7014's background task updates. It prints progress until the device reports a result or 15
 * seconds pass without a new data request.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using serialutils;
using ringbuff;
using VB_FIFO;
using vb7014;

namespace CMD_OTA_TOOLS
{
    class Cmd_OTA_Tools
    {
        // 进度计数器和状态变量
        private int progress = 0;

        /// <summary>
        /// Attaching to the parent process's console lets the Console output appear in the terminal
        /// that started the program; the return value is not checked.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        private SerialUtils uart;
        private RingBuff ringBuff;
        private Vb6824Fifo headFifo;
        private VB7014 vb7014;

        /// <summary>
        /// Image length in bytes, read big-endian from headFifo.lenghtBytes once the port is open;
        /// it is the divisor of the progress percentage.
        /// </summary>
        private int ota_lenght;

        /// <summary>
        /// Gate for OTA_Status_Task: set just before the status loop starts and cleared when the
        /// update ends or times out.
        /// </summary>
        private bool start_ota = false;
        /// <summary>
        /// Pack header length returned by ParsePackHead, 0 when the file has none; VB7014 adds it
        /// to every requested address so reads skip the header.
        /// </summary>
        private int head_len = 0;

        /// <summary>
        /// With fewer than two arguments nothing runs, and arguments after the second are ignored.
        /// Because RunOTAFromCommandLine and OTA_Status_Task block, the constructor returns only
        /// after the update has ended or failed.
        /// </summary>
        public Cmd_OTA_Tools(string[] args)
        {
            // 检查是否有命令行参数
            if (args.Length >= 2)
            {
                // 附加到父进程控制台
                AttachConsole(ATTACH_PARENT_PROCESS);


                // 如果有串口和文件参数，直接运行OTA
                RunOTAFromCommandLine(args);
                
            }

        }

        // 命令行OTA模式
        private void RunOTAFromCommandLine(string[] args)
        {
            try
            {
                string portname = args[0];
                string firmwareFilePath = args[1];


                Console.WriteLine("==================================");
                Console.WriteLine("命令行OTA模式");
                Console.WriteLine($"串口：{portname}");
                Console.WriteLine($"文件：{firmwareFilePath}");
                Console.WriteLine("==================================");



                // The same RingBuff instance goes to SerialUtils and VB7014, so VB7014's reader
                // task pops the bytes the serial side holds. The VB7014 constructor starts that
                // task at once; until the port opens it finds the buffer empty and only waits.
                ringBuff = new RingBuff(VB7014Constants.AT_CMD_RINGBUFF_SIZE);
                uart = new SerialUtils(ringBuff);
                headFifo = new Vb6824Fifo(true);

                vb7014 = new VB7014(uart, ringBuff, headFifo);

                byte[] headData = headFifo.ReadFixedLengthFromPosition(firmwareFilePath, 0, 512);

                head_len = headFifo.ParsePackHead(headData, headData.Length, ref headFifo);


                if (head_len == 0)
                {
                    // 未发现打包头
                    Console.WriteLine("未见OTA打包头");
                    // Without a pack header, the length and CRC bytes are derived from the whole
                    // file, because ota_lenght below and VB7014.SendVb7014CrcLength read
                    // lenghtBytes and crcBytes in either case.
                    headFifo.String2Hex(headFifo.GetFileLenght(firmwareFilePath), headFifo.lenghtBytes);
                    headFifo.String2Hex(headFifo.GetFileCRC16CCITT(firmwareFilePath), headFifo.crcBytes);
                }


                // 使用 VB7014 初始化OTA
                vb7014.vb7014_ota_init(firmwareFilePath, head_len);


               


                // 配置串口
                uart.SetBaud(2000000);
                uart.SetPortName(portname);
                uart.SetDataBits(8);
                uart.SetParity(Parity.None);
                uart.SetStopBits(StopBits.One);


                // OpenSerial reports failure as a non-empty string rather than an exception; on
                // failure nothing is sent to the device.
                string err = uart.OpenSerial();
                if (err.Length != 0)
                {
                    Console.WriteLine("打开串口失败");
                    return;
                }

                // Big-endian: lenghtBytes 00 01 00 00 gives 65536.
                ota_lenght = (((headFifo.lenghtBytes[0]) << 24) | ((headFifo.lenghtBytes[1]) << 16) | ((headFifo.lenghtBytes[2]) << 8) | (headFifo.lenghtBytes[3]));


                Console.WriteLine("lenght:" + ota_lenght.ToString());

                // Bytes received before this point are discarded and the parser goes back to
                // header search with an empty frame, so the first acknowledgement is parsed from a
                // clean start.
                ringBuff.Flush();
                vb7014._atFlag = AtUartState.UartNoFindHeader;
                vb7014._cmdLen = 0;

             



                // Set before OTA_Status_Task runs, so its first wait loop passes straight through.
                start_ota = true;

                // 使用 VB7014 进入OTA模式
                vb7014.EnterOtaMode();
                // Blocks this thread until the update ends.
                OTA_Status_Task();


            }
            catch (Exception ex)
            {
                Console.WriteLine($"失败：{ex.Message}");
            }
        }


        //固件升级状态查询
        private void OTA_Status_Task()
        {
            int progress_old = 0;
            int progress_new = 0;
            int progress_timeout = 0;

            // The outer loop body runs once: it ends with a break after the port is closed.
            while (true)
            {
                while (true)
                {
                    if (!start_ota)
                    {
                        Task.Delay(1000).Wait();
                    }
                    else
                    {
                        break;
                    }
                }

                // Resends the enter-OTA command once per second until the 0x0105 acknowledgement
                // sets OtaAcked; an update that already ended is not started again.
                while (true)
                {
                    Task.Delay(1000).Wait();
                    if (!vb7014.OtaAcked)
                    {
                        vb7014.EnterOtaMode();
                    }
                    else
                    {
                        break;
                    }
                }

                while (true)
                {

                    Task.Delay(1000).Wait();
                    // Example: a latest request at address 32768 of a 65536-byte image prints 50.
                    // ota_read_lenght is the start address of that request, so the figure shows
                    // where the latest chunk begins, not where it ends.
                    progress = vb7014.ota_read_lenght * 100 / ota_lenght;
                    progress_new = vb7014.ota_read_lenght;
                    // Counts the one-second polls in a row that saw no new request; after 15 of
                    // them the update is reported as failed.
                    if (progress_new == progress_old)
                    {
                        progress_timeout++;
                    }
                    else
                    {
                        progress_timeout = 0;
                    }
                    if (progress_timeout >= 15)
                    {
                        progress_timeout = 0;
                        start_ota = false;
                        Console.WriteLine("升级失败");
                        break;
                    }

                    Console.WriteLine($"progress:{progress}");
                    // OtaRunning goes false only when the device's result frame arrives, and
                    // otaSuccess then holds its verdict.
                    if (!vb7014.OtaRunning)
                    {
                        if (vb7014.otaSuccess)
                        {
                            Console.WriteLine("升级成功");
                        }
                        else
                        {
                            Console.WriteLine("升级失败");
                        }

                        break;
                    }
                    // Stored after the checks so the next poll compares against this poll's
                    // address.
                    progress_old = progress_new;
                }

                // A command-line run ends once the result is reported and the port is closed.
                progress_timeout = 0;
                start_ota = false;
                uart.CloseSerial();
                break;
            }


        }



    }
}
