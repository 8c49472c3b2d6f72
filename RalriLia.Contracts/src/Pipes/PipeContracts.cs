/*
 * Frames JSON messages on a stream. Each message is a 4-byte little-endian length followed by that
 * many UTF-8 JSON bytes, written with web defaults (camelCase names, case-insensitive reads).
 * WriteAsync and ReadAsync are the two halves of this format, and ReadExactAsync keeps reading
 * until a whole header or body has arrived.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace RalriLia.Contracts.Pipes;

public static class PipeMessageSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T payload, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // The header holds the body length in bytes. For example, a 300-byte body gives the header
        // 2C 01 00 00.
        var header = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        // Flushes after the body so the bytes are not left in a buffer while the reader waits for
        // them.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken = default)
    {
        var header = await ReadExactAsync(stream, sizeof(int), cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Rejects zero, negative and oversized lengths before the buffer is allocated, so a
        // corrupt header cannot request a huge array.
        if (length <= 0 || length > RalriLiaPipeConstants.MaxPayloadBytes)
        {
            throw new InvalidDataException($"Invalid pipe message length '{length}'.");
        }

        var body = await ReadExactAsync(stream, length, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, JsonOptions)
            ?? throw new InvalidDataException($"Pipe payload could not be deserialized into {typeof(T).Name}.");
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken cancellationToken)
    {
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            // A read may return fewer bytes than asked for, so the offset moves forward and the
            // next read asks only for the rest.
            var read = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("Pipe closed before the full message was read.");
            }

            offset += read;
        }

        return buffer;
    }
}

public static class RalriLiaPipeConstants
{
    public const string ServicePipeName = "VectorVpn.Service";
    public const int DefaultTimeoutMs = 15_000;
    public const int MaxPayloadBytes = 1024 * 1024;
}
