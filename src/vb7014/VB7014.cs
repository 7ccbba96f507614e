/*
 * Speaks a framed serial protocol: two header bytes, a big-endian data length, a big-endian
 * command, the data and a one-byte additive checksum over all bytes before it. Outgoing frames are
 * built by SendDataTo7014 or SendDataTo7014Ota and written to the port. A reader task started by
 * the constructor pops incoming bytes from the shared RingBuff, assembles them in a four-state
 * parser and hands each good frame to AtCmdExecute. During an update, the OTA mode acknowledgement
 * triggers the length and CRC frame. Each data request is answered with a file chunk past the pack
 * header, and the result frame sets OtaRunning and otaSuccess for the polling caller.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using serialutils;
using ringbuff;
using VB_FIFO;
using System.Linq;

namespace vb7014
{

    public class VB7014
    {

        public VB7014Fifo VB7014Fifo { get; private set; }
        // OTA状态参数
        public bool OtaRunning { get; set; } // OTA运行中标志
        public bool otaSuccess { get; set; } // OTA成功标志
        public bool OtaAcked { get; set; } // OTA模式已确认
        private ushort _dataLength = 0;
        private ushort _atCmd = 0;
        /// <summary>
        /// _atFlag and _cmdLen are public so a caller can reset the parser, as Cmd_OTA_Tools does
        /// after flushing the ring buffer; within this class only ReadVB7014DataTask changes them.
        /// </summary>
        public AtUartState _atFlag = AtUartState.UartNoFindHeader;
        /// <summary>
        /// Holds the frame being assembled, header included; _cmdLen counts the bytes in it.
        /// </summary>
        private byte[] _cmdStr = new byte[VB7014Constants.AIIO_AT_CMD_MAX_LEN];
        public int _cmdLen = 0;
        private bool _isRunning = true;
        /// <summary>
        /// Start address of the latest chunk the device requested, counted without the pack header;
        /// the caller turns it into a percentage.
        /// </summary>
        public int ota_read_lenght; // OTA已读取地址

        // 串口数据源
        private SerialUtils ota_uart;
        private RingBuff ota_ringBuff;
        private Vb6824Fifo ota_headFifo;
        private string ota_path;
        /// <summary>
        /// Added to every device address, so address 0 maps to the first byte after the pack
        /// header.
        /// </summary>
        private int ota_head_len;

        /// <summary>
        /// The reader task starts here, before vb7014_ota_init and before the port opens; it only
        /// waits while the ring buffer is empty.
        /// </summary>
        public VB7014(SerialUtils uart, RingBuff ringBuff, Vb6824Fifo headFifo)
        {
            // 重置状态
            _cmdLen = 0;
            OtaRunning = false;

            ota_uart = uart;
            ota_ringBuff = ringBuff;
            ota_headFifo = headFifo;
            // 版本信息
            VB7014Fifo = new VB7014Fifo(true);

            // 启动处理任务
            Task.Run(() => ReadVB7014DataTask());

        }

        /// <summary>
        /// Must run before the device acknowledges OTA mode, since SendVb7014OtaData reads ota_path
        /// and ota_head_len for every chunk request.
        /// </summary>
        public void vb7014_ota_init(string path, int head_len)
        {
            ota_path = path;
            ota_head_len = head_len;
        }

        /// <summary>
        /// Additive checksum: the byte sum wraps, so 0xF0 + 0x20 gives 0x10.
        /// </summary>
        private byte Checksum(byte[] data, int len)
        {
            byte sum = 0;
            for (int i = 0; i < len; i++)
                sum += data[i];
            return sum;
        }

        /// <summary>
        /// The frame is len + 7 bytes long, so a one-byte command frame is 8 bytes; len above
        /// AIIO_AT_CMD_MAX_LEN - 7 does not fit the buffer and makes Array.Copy throw.
        /// </summary>
        public void SendDataTo7014(ushort cmd, int len, byte[] data)
        {
            // 预分配足够空间（固定头2字节 + 长度2字节 + 命令2字节 + 数据len + 校验1字节）
            byte[] bufSend = new byte[VB7014Constants.AIIO_AT_CMD_MAX_LEN];

            int index = 0;
            // 写入固定头 0x55AA
            bufSend[index++] = VB7014Constants.Header1;
            bufSend[index++] = VB7014Constants.Header2;
            // 写入数据长度
            bufSend[index++] = (byte)((len >> 8) & 0xFF);
            bufSend[index++] = (byte)(len & 0xFF);
            // 写入命令
            bufSend[index++] = (byte)((cmd >> 8) & 0xFF);
            bufSend[index++] = (byte)(cmd & 0xFF);

            // 写入数据
            if (len > 0 && data != null)
            {
               Array.Copy(data, 0, bufSend, index, len);
                index += len;
            }

            // 计算校验和（从开始到数据部分）
            bufSend[index++] = Checksum(bufSend, index);

            // 发送
            UartSendData(bufSend, index);

        }

        private void UartSendData(byte[] data, int len)
        {
            ota_uart.serialObj.Write(data, 0, len);
        }

        /// <summary>
        /// Builds the same frame layout as SendDataTo7014; the OTA length/CRC and data replies are
        /// sent through this method.
        /// </summary>
        public void SendDataTo7014Ota(ushort cmd, int len, byte[] data)
        {
            // 预分配足够空间（固定头2字节 + 长度2字节 + 命令2字节 + 数据len + 校验1字节）
            byte[] bufSend = new byte[VB7014Constants.AIIO_AT_CMD_MAX_LEN];

            int index = 0;
            // 写入固定头 0x55AA
            bufSend[index++] = VB7014Constants.Header1;
            bufSend[index++] = VB7014Constants.Header2;
            // 写入数据长度
            bufSend[index++] = (byte)((len >> 8) & 0xFF);
            bufSend[index++] = (byte)(len & 0xFF);
            // 写入命令
            bufSend[index++] = (byte)((cmd >> 8) & 0xFF);
            bufSend[index++] = (byte)(cmd & 0xFF);

            // 写入数据
            if (len > 0 && data != null)
            {
                Array.Copy(data, 0, bufSend, index, len);
                index += len;
            }

            // 计算校验和（从开始到数据部分）
            bufSend[index++] = Checksum(bufSend, index);

            // 发送
            UartOtaSendData(bufSend, index);

        }


        private void UartOtaSendData(byte[] data, int len)
        {
            ota_uart.serialObj.Write(data, 0, len);
        }

        /// <summary>
        /// 停止录音
        /// </summary>
        public void RecordStop()
        {
            SendDataTo7014(VB7014Constants.Recordstop, 0, null);
        }

        /// <summary>
        /// 设置音量 256级
        /// </summary>
        /// <param name="volume"></param>
        public void SetVolume(byte volume)
        {
            SendDataTo7014(VB7014Constants.VolumeSet, 1, new byte[] { volume });
        }

        /// <summary>
        /// 音频播放
        /// </summary>
        /// <param name="data"></param>
        /// <param name="len"></param>
        public void PlayAudio(byte[] data, int len)
        {
            SendDataTo7014(VB7014Constants.AudioPlay, len, data);
        }

        /// <summary>
        /// 进入OTA模式
        /// </summary>
        public void EnterOtaMode()
        {
            // Data byte 1 asks for OTA mode; RstModule sends the same command with 0.
            SendDataTo7014(VB7014Constants.OTA_Mode, 1, new byte[] { 1 });
        }

        /// <summary>
        /// 模块复位
        /// </summary>
        public void RstModule()
        {
            SendDataTo7014(VB7014Constants.OTA_Mode, 1, new byte[] { 0 });
        }

        /// <summary>
        /// 读取固件版本
        /// </summary>
        public void ReadVersion()
        {
            SendDataTo7014(VB7014Constants.version_cmd, 0, null);
        }

        /// <summary>
        /// 进入工厂模式
        /// </summary>
        public void EnterFactoryMode()
        {
            SendDataTo7014(VB7014Constants.factory_test, 1, new byte[] { 1 });
        }
        /// <summary>
        /// 退出工厂模式
        /// </summary>
        public void ExitFactoryMode()
        {
            SendDataTo7014(VB7014Constants.factory_test, 1, new byte[] { 0 });
        }

        /// <summary>
        /// 主动唤醒
        /// </summary>
        /// <param name="wakeupTime"></param>
        public void WakeUp(byte wakeupTime)
        {
            SendDataTo7014(VB7014Constants.wake_up, 1, new byte[] { wakeupTime });
        }


        /// <summary>
        /// 清空语音识别相关数据（VB7014Fifo）
        /// </summary>
        public void ResetVB7014Fifo()
        {
            // 重置所有基础类型字段
            VB7014Fifo = new VB7014Fifo();
        }

        // 异步读取数据任务
        private async Task ReadVB7014DataTask()
        {
           

            // Each pass handles one parser state: header search, then length, then command, then
            // data with checksum. States after header search retry on the next pass until the ring
            // buffer holds the bytes they need.
            while (_isRunning)
            {
                switch (_atFlag)
                {
                    case AtUartState.UartNoFindHeader:
                        {
                            byte[] chBuf = new byte[1];
                            // An empty buffer costs a 2 ms delay before the next poll.
                            if (ota_ringBuff.PopData(chBuf, 1) == 0)
                            {
                                await Task.Delay(2);
                                break;
                            }
                            else
                            {
                                
                                _cmdStr[_cmdLen++] = chBuf[0];

                                if (_cmdLen >= 2)
                                {
                                    // The buffer is scanned after each byte, so a header pair is
                                    // found as soon as its second byte arrives; for bytes 00,
                                    // Header1, Header2 it matches at offset 1. The bytes before it
                                    // are dropped and the frame restarts with just the two header
                                    // bytes.
                                    for (int offset = 0; offset < _cmdLen - 1; offset++)
                                    {
                                        if (_cmdStr[offset] == VB7014Constants.Header1 && _cmdStr[offset + 1] == VB7014Constants.Header2)
                                        {
                                            _atFlag = AtUartState.UartFindHeader;

                                            Array.Clear(_cmdStr, 0, _cmdStr.Length);

                                            _cmdStr[0] = VB7014Constants.Header1;
                                            _cmdStr[1] = VB7014Constants.Header2;
                                            _cmdLen = 2;
                                            break;
                                        }
                                    }
                                }
                                // If no header turns up within AIIO_AT_CMD_MAX_LEN bytes, the
                                // collected bytes are discarded and the search starts over.
                                if (_cmdLen >= VB7014Constants.AIIO_AT_CMD_MAX_LEN)
                                {
                                    _cmdLen = 0;
                                    Array.Clear(_cmdStr, 0, _cmdStr.Length);
                                    Console.WriteLine("_cmdLen > VB7014Constants.GALVIREN_AT_CMD_MAX_LEN");
                                }
                            }
                        }
                        break;
                    case AtUartState.UartFindHeader:
                        {
                            byte[] lenBuf = new byte[2];
                            // 判断数据长度
                            if (ota_ringBuff.GetSize() < 2)
                            {
                                break;
                            }
                            // Both length bytes are popped together only once GetSize reports
                            // them, so a partial length is never consumed.
                            if (ota_ringBuff.PopData(lenBuf, 2) == 0)
                            {
                                break;
                            }

                            Array.Copy(lenBuf, 0, _cmdStr, _cmdLen, 2);

                            // Big-endian: bytes 0x00 0x08 mean 8 data bytes.
                            _dataLength = (ushort)((lenBuf[0] << 8) | lenBuf[1]);

                            _cmdLen += 2;

                            // The state moves on first; the check below moves it back to header
                            // search when the length cannot fit.
                            _atFlag = AtUartState.UartFindLen;

                            // The 6 header bytes, the data and the checksum byte must fit the
                            // 2048-byte buffer, so the data is at most 2041 bytes.
                            if (_dataLength > VB7014Constants.AIIO_AT_CMD_MAX_LEN - 7)
                            {
                                _cmdLen = 0;
                                Array.Clear(_cmdStr, 0, _cmdStr.Length);
                                _atFlag = AtUartState.UartNoFindHeader;
                                Console.WriteLine("_dataLength > VB7014Constants.GALVIREN_AT_CMD_MAX_LEN");
                            }
                        }
                        break;
                    case AtUartState.UartFindLen:
                        {
                            byte[] cmdBuf = new byte[2];
                            // 判断缓冲区是否有足够的数据（至少2个字节读取命令）
                            if (ota_ringBuff.GetSize() < 2)
                            {
                                break;
                            }

                            // 从环形缓冲区读取数据到命令和数据缓冲区
                            if (ota_ringBuff.PopData(cmdBuf, 2) == 0)
                            {
                                break;
                            }

                            // 拷贝命令数据到缓冲区
                            Array.Copy(cmdBuf, 0, _cmdStr, _cmdLen, 2);

                            // 计算命令值（从字节数组的前两字节转换为ushort）
                            _atCmd = (ushort)((cmdBuf[0] << 8) | cmdBuf[1]);

                            // 更新命令缓冲区的长度（加上命令的2字节）
                            _cmdLen += 2;

                            // The command is kept in _atCmd until the data and checksum have
                            // arrived.
                            _atFlag = AtUartState.UartFindCmd;
                        }
                        break;
                    case AtUartState.UartFindCmd:
                        {
                            // Example: _dataLength 8 waits for 9 bytes; _cmdLen goes from 6 to 15,
                            // the checksum covers the first 14 bytes and is compared with byte 14.
                            int totalLen = _dataLength+1;
                            byte[] dataBuf = new byte[totalLen]; // 包含数据 和 校验和

                            
                            if (ota_ringBuff.GetSize() < totalLen)
                            {
                                break;
                            }

                            if (ota_ringBuff.PopData(dataBuf, totalLen) == 0) 
                            {
                                break;
                            }
                            Array.Copy(dataBuf, 0, _cmdStr, _cmdLen, totalLen);

                            _cmdLen += totalLen;

                            byte calcChecksum = Checksum(_cmdStr, _cmdLen - 1);
                            // On a match the data part, starting after the 6 fixed bytes, is
                            // copied into its own array and dispatched; on a mismatch the frame is
                            // only logged.
                            if (calcChecksum == _cmdStr[_cmdLen - 1])
                            {
                                // 校验和正确，执行命令（固定头2字节 + 长度2字节 + 命令2字节）
                                int dataStart = 6;

                                // 创建数据独立数组
                                byte[] data = new byte[_dataLength];

                                Array.Copy(_cmdStr, dataStart, data, 0, _dataLength);

                                AtCmdExecute(_atCmd, _dataLength, data);
                            }
                            else
                            {
                                Console.WriteLine("校验和错误:" + string.Format("{0:X2}", calcChecksum));
                            }

                            // Whatever the checksum result, the buffer is cleared and the parser
                            // returns to header search for the next frame.
                            Array.Clear(_cmdStr, 0, _cmdStr.Length);
                            _atFlag = AtUartState.UartNoFindHeader;
                            _cmdLen = 0;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 发送Vb7014Crc长度
        /// </summary>
        private void SendVb7014CrcLength()
        {
          
          
            // Six data bytes: the four length bytes in reverse order, then the two CRC bytes
            // swapped. The caller reads lenghtBytes big-endian, so lenghtBytes 00 01 00 00 goes
            // out as 00 00 01 00, little-endian.
            int dataLength = 6;
            byte[] bufSend = new byte[dataLength];
            // 填充数据
            for (int i = 0; i < 4; i++)
            {
                bufSend[i] = ota_headFifo.lenghtBytes[3-i]; // 长度
            }
            bufSend[4] = ota_headFifo.crcBytes[1]; // 校验
            bufSend[5] = ota_headFifo.crcBytes[0]; // 校验
            Console.WriteLine("SendVb7014CrcLength:");
             for (int i = 0; i < 6; i++)
            {
                Console.Write(string.Format("{0:X2}", bufSend[i]));
            }
            Console.WriteLine("\r\n");
            // 发送
            SendDataTo7014Ota(VB7014Constants.send_ota_len, dataLength, bufSend);
        }

        /// <summary>
        /// 发送Vb7014OTA数据
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="len"></param>
        private void SendVb7014OtaData(byte[] addr, byte[] len)
        {


            // The request's 4-byte address and 4-byte length, both little-endian, are echoed back
            // as the first 8 data bytes, and the chunk follows them.
            int dataLength = 0;
            int readAddr = 0;
            byte[] bufSend = new byte[VB7014Constants.AIIO_AT_CMD_MAX_LEN];
            Array.Copy(addr, 0, bufSend, 0, 4);
            Array.Copy(len, 0, bufSend, 4, 4);
            // Example: address bytes 00 10 00 00 give 0x1000 = 4096; with a 512-byte pack header
            // the file is read from offset 4608.
            readAddr = ((addr[3]) << 24) | ((addr[2]) << 16) | ((addr[1]) << 8) | (addr[0]);
            dataLength = ((len[3]) << 24) | ((len[2]) << 16) | ((len[1]) << 8) | (len[0]);
            // 帧结构：固定头2字节 + 长度2字节 + 命令2字节 + 地址4字节 + 长度4字节 + 数据 + 校验1字节
            if (readAddr < 0 || dataLength < 0 || dataLength > bufSend.Length - 8 - 7
                || (long)readAddr + ota_head_len > int.MaxValue)
            {
                // A request outside these bounds (chunk over AIIO_AT_CMD_MAX_LEN - 15 bytes, or a
                // file offset beyond int) is logged and gets no reply.
                Console.WriteLine($"OTA读取参数越界: addr={readAddr} len={dataLength}");
                return;
            }
            // Recorded before the read, so progress follows the latest request whatever the read
            // returns.
            ota_read_lenght = readAddr;
           
            byte[] readBuffer = ota_headFifo.ReadFixedLengthFromPosition(ota_path, readAddr + ota_head_len, dataLength);
            
            // bufSend starts zeroed, so a short read leaves the rest of the chunk as zeros while
            // the frame still carries dataLength bytes.
            Array.Copy(readBuffer, 0, bufSend, 8, Math.Min(readBuffer.Length, dataLength));

            // The frame's data length counts the 8 echoed bytes plus the chunk.
            SendDataTo7014Ota(VB7014Constants.send_ota_data, 8+dataLength, bufSend);
        }



        /// <summary>
        /// 执行AT命令的方法
        /// </summary>
        /// <param name="cmd">AT命令码</param>
        /// <param name="len">数据长度</param>
        /// <param name="data">数据内容</param>
        private void AtCmdExecute(ushort cmd, int len, byte[] data)
        {
            switch (cmd)
            {
                case VB7014Constants.version_ack:
                    ParseVersionAck(data, len); // 解析版本
                    break;
                // The acknowledgement starts the transfer: flags are set for the polling caller
                // and the image length and CRC go out at once.
                case VB7014Constants.OTA_Mode_Ack:
                    OtaRunning = true;
                    OtaAcked = true;
                    otaSuccess = false;
                    Console.WriteLine("OTA模式确认，开始升级");
                    SendVb7014CrcLength();
                    break;
                // Requests shorter than 8 bytes lack the address and length and are dropped.
                case VB7014Constants.read_ota_data:
                    if (len < 8)
                    {
                        Console.WriteLine("OTA数据请求长度错误");
                        break;
                    }
                    byte[] addr = data.Take(4).ToArray();
                    byte[] readLen = data.Skip(4).Take(4).ToArray();
                    SendVb7014OtaData(addr, readLen);
                   
                    break;
                // Result byte 0 means success and any other value failure; clearing OtaRunning
                // ends the caller's polling loop.
                case VB7014Constants.uart_ota_result:
                    if (len < 1)
                    {
                        Console.WriteLine("OTA结果长度错误");
                        break;
                    }
                    OtaRunning = false;
                    Console.WriteLine(data[0] == 0 ? "OTA升级成功" : "OTA升级失败");
                    if (data[0] == 0) {
                        otaSuccess = true;
                    } else {
                        otaSuccess = false;
                    }
                    break;
                default:
                    Console.WriteLine($"未知命令: 0x{cmd:X4}");
                    break;
            }
        }

        /// <summary>
        /// 解析版本ack
        /// </summary>
        /// <param name="data"></param>
        /// <param name="len"></param>
        private void ParseVersionAck(byte[] data, int len)
        {
            // 解析产品信息（以空格分隔）
            // 先重置FIFO
            ResetVB7014Fifo();

            // 解析字段（格式为：唤醒词 厂商 类名 产品名 语言 版本 芯片）
            int currentIndex = 0;
            // 1. 读取唤醒词（直到空格）
            int wakeWordIndex = 0;
            // Seven space-separated fields are copied in order into their arrays, each loop
            // stopping at a space, at the end of the data or at its cap; the increment after each
            // loop steps over the separator.
            while (currentIndex < len && data[currentIndex] != ' ' && wakeWordIndex < 20)
            {
                VB7014Fifo.WakeWord[wakeWordIndex] = data[currentIndex];
                wakeWordIndex++;
                currentIndex++;
            }
            currentIndex++; // 跳过空格

            // 2. 读取厂商（Manufacturer）
            int manufacturerIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && manufacturerIndex < 50)
            {
                VB7014Fifo.Manufacturer[manufacturerIndex++] = data[currentIndex++];
            }
            currentIndex++; // 跳过空格

            // 3. 读取类名（ClassName）
            int classNameIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && classNameIndex < 30)
            {
                VB7014Fifo.ClassName[classNameIndex++] = data[currentIndex++];
            }
            currentIndex++; // 跳过空格

            // 4. 读取产品名（ProductName）
            int productNameIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && productNameIndex < 20)
            {
                VB7014Fifo.ProductName[productNameIndex++] = data[currentIndex++];
            }
            currentIndex++; // 跳过空格

            // 5. 读取语言（Language）
            int languageIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && languageIndex < 10)
            {
                VB7014Fifo.Language[languageIndex++] = data[currentIndex++];
            }
            currentIndex++; // 跳过空格

            // 6. 读取版本（Version）
            int versionIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && versionIndex < 10)
            {
                VB7014Fifo.Version[versionIndex++] = data[currentIndex++];
            }
            currentIndex++; // 跳过空格

            // 7. 读取芯片（Chip）
            int chipIndex = 0;
            while (currentIndex < len && data[currentIndex] != ' ' && chipIndex < 7)
            {
                VB7014Fifo.Chip[chipIndex++] = data[currentIndex++];
            }

            // 打印解析结果（仅调试用）
            Console.WriteLine("唤醒词: " + Encoding.ASCII.GetString(VB7014Fifo.WakeWord).TrimEnd('\0'));
            Console.WriteLine("厂商: " + Encoding.ASCII.GetString(VB7014Fifo.Manufacturer).TrimEnd('\0'));
            Console.WriteLine("类名: " + Encoding.ASCII.GetString(VB7014Fifo.ClassName).TrimEnd('\0'));
            Console.WriteLine("产品名: " + Encoding.ASCII.GetString(VB7014Fifo.ProductName).TrimEnd('\0'));
            Console.WriteLine("语言: " + Encoding.ASCII.GetString(VB7014Fifo.Language).TrimEnd('\0'));
            Console.WriteLine("版本: " + Encoding.ASCII.GetString(VB7014Fifo.Version).TrimEnd('\0'));
            Console.WriteLine("芯片: " + Encoding.ASCII.GetString(VB7014Fifo.Chip).TrimEnd('\0'));

        }

        // 停止任务
        public void Stop()
        {
            // The reader loop checks _isRunning once per pass, so it exits after finishing the
            // current pass.
            _isRunning = false;
        }
    }
}
