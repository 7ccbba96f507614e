using System;

namespace ringbuff
{
    /// <summary>
    /// Byte ring buffer between the serial receive event, which pushes, and the VB7014 parser
    /// task, which pops; every call takes the same lock.
    /// </summary>
    public class RingBuff
    {
        private readonly byte[] _buf;
        private int _head = 0; // 下一个读取位置
        private int _count = 0; // 已存字节数
        private readonly object _lock = new object();

        public RingBuff(int size)
        {
            _buf = new byte[size];
        }

        /// <summary>
        /// Stores all len bytes, or nothing and FULL when they do not fit in the free space.
        /// </summary>
        public RingBuffError PushData(byte[] data, int len)
        {
            lock (_lock)
            {
                if (len > _buf.Length - _count)
                    return RingBuffError.FULL;
                for (int i = 0; i < len; i++)
                    _buf[(_head + _count + i) % _buf.Length] = data[i];
                _count += len;
                return RingBuffError.OK;
            }
        }

        /// <summary>
        /// Takes exactly len bytes and returns len, or takes nothing and returns 0 when fewer are
        /// held.
        /// </summary>
        public int PopData(byte[] buf, int len)
        {
            lock (_lock)
            {
                if (len > _count)
                    return 0;
                for (int i = 0; i < len; i++)
                    buf[i] = _buf[(_head + i) % _buf.Length];
                _head = (_head + len) % _buf.Length;
                _count -= len;
                return len;
            }
        }

        public int GetSize()
        {
            lock (_lock)
            {
                return _count;
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                _head = 0;
                _count = 0;
            }
        }
    }
}
