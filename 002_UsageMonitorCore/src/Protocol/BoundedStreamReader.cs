using System.Buffers;
using System.Text;

namespace UsageMonitor.Core.Protocol;

/// <summary>Reads a stream into a string while enforcing a byte cap.</summary>
public static class BoundedStreamReader
{
    public static async Task<string> ReadToEndAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);

        // ArrayBufferWriter grows on demand, so the backing array is not
        // preallocated at maximumBytes - only the returned string is a
        // same-size allocation.
        var writer = new System.Buffers.ArrayBufferWriter<byte>();
        // The chunk never exceeds the cap, so a cap of 100 reads at most 100 bytes per call.
        var buffer = new byte[Math.Min(4096, maximumBytes)];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A stream that ends with no data yields an empty string; a cut multi-byte sequence at
            // the end decodes to a replacement character.
            if (read == 0) return Encoding.UTF8.GetString(writer.WrittenSpan);
            // The check runs before writing, so output of exactly maximumBytes is accepted and the
            // buffer never holds more than the cap.
            if (writer.WrittenCount + read > maximumBytes)
            {
                throw new InvalidDataException($"Process output exceeded {maximumBytes} bytes.");
            }
            writer.Write(buffer.AsSpan(0, read));
        }
    }
}
