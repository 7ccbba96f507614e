/*
 * Checks RingBuff's all-or-nothing push and pop, byte order across the wrap of its index, and
 * Flush.
 */
using ringbuff;
using Xunit;

public class RingBuffTests
{
    [Fact]
    public void BytesThatDoNotFitAreNotStoredAndPopOfMoreThanHeldTakesNothing()
    {
        var rb = new RingBuff(4);
        Assert.Equal(RingBuffError.OK, rb.PushData(new byte[] { 1, 2, 3 }, 3));
        // 3 of 4 bytes are held, so 2 more do not fit. FULL comes back and neither byte is stored.
        Assert.Equal(RingBuffError.FULL, rb.PushData(new byte[] { 4, 5 }, 2));
        Assert.Equal(3, rb.GetSize());

        byte[] buf = new byte[4];
        // Asking for 4 when 3 are held returns 0 and takes nothing.
        Assert.Equal(0, rb.PopData(buf, 4));
        Assert.Equal(3, rb.GetSize());
        Assert.Equal(3, rb.PopData(buf, 3));
        Assert.Equal(new byte[] { 1, 2, 3 }, buf[..3]);
    }

    [Fact]
    public void OrderSurvivesWrapAroundAndFlushEmpties()
    {
        var rb = new RingBuff(4);
        byte[] buf = new byte[4];
        rb.PushData(new byte[] { 1, 2, 3 }, 3);
        rb.PopData(buf, 2);
        // After the pop, head is 2 and count is 1, so the writes go to indices 3, 0 and 1, which
        // wraps the buffer.
        Assert.Equal(RingBuffError.OK, rb.PushData(new byte[] { 4, 5, 6 }, 3));
        Assert.Equal(4, rb.PopData(buf, 4));
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, buf);

        rb.PushData(new byte[] { 7, 8 }, 2);
        // Flush drops the two held bytes, so the next pop finds nothing.
        rb.Flush();
        Assert.Equal(0, rb.GetSize());
        Assert.Equal(0, rb.PopData(buf, 1));
    }
}
