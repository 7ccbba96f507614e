/*
 * Checks Vb6824Fifo.ParsePackHead on space-separated OTA headers. It returns the header's byte
 * count and fills the text fields, the 4-byte length and the 2-byte CRC. A version without a dot
 * rejects the header with 0 and leaves the fields empty. A chip word that is not six characters is
 * left out of the count.
 */
using System.Text;
using VB_FIFO;
using Xunit;

public class ParsePackHeadTests
{
    /// <summary>
    /// 32 hex characters, the length of an MD5 digest in hex.
    /// </summary>
    private const string Md5 = "0123456789ABCDEF0123456789ABCDEF";

    private static (int Count, Vb6824Fifo Head) Parse(string header)
    {
        var head = new Vb6824Fifo(true);
        // The bytes after the header stand where a package's payload would follow it.
        byte[] data = Encoding.ASCII.GetBytes(header + "\x01\x02payload");
        // The same object is passed as the instance and by ref, and the test reads the fields back
        // from it.
        return (head.ParsePackHead(data, data.Length, ref head), head);
    }

    private static string Text(byte[] field) => Encoding.ASCII.GetString(field).TrimEnd('\0');

    [Fact]
    public void WholeHeaderIsParsedIntoItsFieldsAndReturnsItsByteCount()
    {
        string header = $"ACME speaker box 1.2.3 {Md5} 00001388 31C3 VB7014 ";
        var (count, head) = Parse(header);

        // The count includes the trailing space, so it is where the payload starts.
        Assert.Equal(header.Length, count);
        Assert.Equal("ACME", Text(head.manufacturer));
        Assert.Equal("speaker", Text(head.class_name));
        Assert.Equal("box", Text(head.productName));
        Assert.Equal("1.2.3", Text(head.version));
        Assert.Equal(Md5, Text(head.MD5));
        // Hex text is turned into big-endian bytes: 00001388 is 5000, and 31C3 gives 0x31 0xC3.
        Assert.Equal(new byte[] { 0x00, 0x00, 0x13, 0x88 }, head.lenghtBytes);
        Assert.Equal(new byte[] { 0x31, 0xC3 }, head.crcBytes);
        Assert.Equal("VB7014", Text(head.chip));
    }

    [Fact]
    public void VersionWithoutDotRejectsTheHeader()
    {
        var (count, head) = Parse($"ACME speaker box 123 {Md5} 00001388 31C3 VB7014 ");
        Assert.Equal(0, count);
        // Manufacturer comes before the version, yet it is empty, so a rejected header fills no
        // field.
        Assert.Equal("", Text(head.manufacturer));
    }

    [Fact]
    public void ChipNameThatIsNotSixCharactersIsNotCounted()
    {
        string header = $"ACME speaker box 1.2.3 {Md5} 00001388 31C3 ";
        var (count, head) = Parse(header + "VB70 ");
        // The count stops before "VB70 ", and chip stays empty.
        Assert.Equal(header.Length, count);
        Assert.Equal("", Text(head.chip));
    }
}
