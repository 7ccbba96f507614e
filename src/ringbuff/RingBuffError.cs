namespace ringbuff
{
    /// <summary>
    /// Negative values are errors and 0 is success; -2 is not assigned.
    /// </summary>
    public enum RingBuffError
    {
        OK = 0,         // 成功
        ERR = -1,       // 错误
        EMPTY = -3,     // 空缓冲区
        FULL = -4,      // 缓冲区满
        TOO_SHORT = -5, // 缓冲区太短
    }
}
