/*
 * Pins the pipe frame format: a four-byte little-endian length followed by the payload. Lengths of
 * zero or above the maximum are rejected, and a body cut short raises end-of-stream.
 */
using RalriLia.Contracts.Pipes;
using RalriLia.Contracts.Vpn;

namespace RalriLia.Service.Tests;

public class PipeMessageSerializerTests
{
    [Fact]
    public async Task A_written_frame_reads_back_with_its_little_endian_length()
    {
        using var stream = new MemoryStream();
        await PipeMessageSerializer.WriteAsync(stream, new VpnCommandRequest { Command = VpnCommand.Disconnect });

        var frame = stream.ToArray();
        // The prefix counts payload bytes only, so it equals the frame size minus the four header
        // bytes.
        Assert.Equal(frame.Length - 4, BitConverter.ToInt32(frame, 0));
        stream.Position = 0;
        Assert.Equal(VpnCommand.Disconnect, (await PipeMessageSerializer.ReadAsync<VpnCommandRequest>(stream)).Command);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(RalriLiaPipeConstants.MaxPayloadBytes + 1)]
    public async Task A_length_out_of_range_is_rejected(int length)
    {
        using var stream = new MemoryStream(BitConverter.GetBytes(length));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeMessageSerializer.ReadAsync<VpnCommandRequest>(stream));
    }

    [Fact]
    public async Task A_stream_that_closes_inside_the_body_fails()
    {
        // The header promises ten bytes, but only one follows.
        using var stream = new MemoryStream([10, 0, 0, 0, (byte)'{']);
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeMessageSerializer.ReadAsync<VpnCommandRequest>(stream));
    }
}
