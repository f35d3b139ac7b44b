/*
 * Checks that DynamicBufferManager appends slices past its initial size of 4 and that Clear drops
 * bytes from the front.
 */
using System.Linq;
using IOCP.Server;
using Xunit;

public class DynamicBufferManagerTests
{
    [Fact]
    public void WriteGrowsToFitAndClearMovesTheRestToTheFront()
    {
        DynamicBufferManager buffer = new DynamicBufferManager(4);
        // Offset 1, count 2 copies only {1, 2}; the next four bytes bring the count to 6.
        buffer.WriteBuffer(new byte[] { 9, 1, 2 }, 1, 2);
        buffer.WriteBuffer(new byte[] { 3, 4, 5, 6 }, 0, 4);

        Assert.Equal(6, buffer.GetDataCount());
        Assert.True(buffer.Buffer.Length >= 6);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, buffer.Buffer.Take(6));

        buffer.Clear(2);
        Assert.Equal(4, buffer.GetDataCount());
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, buffer.Buffer.Take(4));

        buffer.Clear(10);
        Assert.Equal(0, buffer.GetDataCount());
    }
}
