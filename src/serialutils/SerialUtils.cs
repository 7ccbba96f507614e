/*
 * Wraps a System.IO.Ports.SerialPort for the VB7014 driver. Callers set the port with the setters,
 * open it, and close it when done. Received bytes leave through the DataReceived event, which
 * SerialPort raises on its own thread. That event copies whatever has arrived into the shared
 * RingBuff, which the parser drains. Nothing here parses frames; SerialUtils only moves raw bytes.
 */
using System;
using System.IO.Ports;
using ringbuff;

namespace serialutils
{
    /// <summary>
    /// Wraps the serial port: every byte it receives is pushed into the RingBuff given to the
    /// constructor, which the VB7014 parser reads.
    /// </summary>
    public class SerialUtils
    {
        public SerialPort serialObj = new SerialPort();
        private RingBuff ringBuff;

        public SerialUtils(RingBuff ringBuff)
        {
            this.ringBuff = ringBuff;
            // Subscribing in the constructor means bytes start reaching the ring as soon as
            // OpenSerial succeeds, with no further call needed.
            serialObj.DataReceived += SerialObj_DataReceived;
        }

        public void SetBaud(int baud)
        {
            serialObj.BaudRate = baud;
        }

        public void SetPortName(string portName)
        {
            // Set this before OpenSerial; SerialPort does not allow the port name to change while
            // the port is open.
            serialObj.PortName = portName;
        }

        public void SetDataBits(int dataBits)
        {
            serialObj.DataBits = dataBits;
        }

        public void SetParity(Parity parity)
        {
            serialObj.Parity = parity;
        }

        public void SetStopBits(StopBits stopBits)
        {
            serialObj.StopBits = stopBits;
        }

        /// <summary>
        /// Returns "" when the port opened, otherwise the reason it did not.
        /// </summary>
        public string OpenSerial()
        {
            // Failures come back as text instead of an exception, so the caller tests for an empty
            // string, as the driver example does before printing 打开串口失败.
            try
            {
                serialObj.Open();
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void CloseSerial()
        {
            serialObj.Close();
        }

        private void SerialObj_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // BytesToRead is a snapshot; bytes arriving after it raise the event again.
                byte[] data = new byte[serialObj.BytesToRead];
                int len = serialObj.Read(data, 0, data.Length);
                // len, not data.Length, is pushed because Read may return fewer bytes. PushData is
                // all-or-nothing: with 3 of 4 ring bytes used, a 2-byte chunk is dropped whole,
                // and only a message is printed.
                if (ringBuff.PushData(data, len) != RingBuffError.OK)
                {
                    Console.WriteLine("串口接收缓冲区满");
                }
            }
            catch (Exception ex)
            {
                // The catch keeps a failed read from escaping on the event thread; the error is
                // only printed.
                Console.WriteLine("串口接收错误：" + ex.Message);
            }
        }
    }
}
