/*
 * Reads newline-delimited messages from a stream, refilling a 4096-byte buffer whose leftover
 * bytes carry over between calls, capping each line's size and decoding it as UTF-8.
 */
using System;
using System.Buffers;
using System.IO;
namespace UsageMonitor.Core.Protocol;
public sealed class BoundedJsonLineReader
{
    public const int DefaultMaximumLineBytes = 1_048_576;
    private readonly Stream _stream;
    private readonly int _maximumLineBytes;
    private readonly byte[] _readBuffer = new byte[4096];
    /// <summary>
    /// _readIndex and _readCount mark the unconsumed part of _readBuffer, so bytes after a newline
    /// wait here for the next call.
    /// </summary>
    private int _readIndex;
    private int _readCount;
    public BoundedJsonLineReader(Stream stream, int maximumLineBytes = DefaultMaximumLineBytes)
    { System.ArgumentNullException.ThrowIfNull(stream); System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLineBytes); _stream = stream; _maximumLineBytes = maximumLineBytes; }
    public async System.Threading.Tasks.ValueTask<string?> ReadLineAsync(System.Threading.CancellationToken cancellationToken)
    {
        var nextLine = new ArrayBufferWriter<byte>();
        while (true)
        {
            if (_readIndex >= _readCount)
            {
                _readCount = await _stream.ReadAsync(_readBuffer, cancellationToken).ConfigureAwait(false);
                _readIndex = 0;
                // At end of stream a final line without a newline is still returned; null comes
                // only when nothing was pending.
                if (_readCount == 0) return nextLine.WrittenCount == 0 ? null : Decode(nextLine.WrittenSpan);
            }
            var buffered = _readBuffer.AsSpan(_readIndex, _readCount - _readIndex);
            var lineLength = buffered.IndexOf((byte)'\n');
            var fragmentLength = lineLength < 0 ? buffered.Length : lineLength;
            // The limit counts line bytes without the newline and is checked before copying, so a
            // line of exactly the limit passes.
            if (nextLine.WrittenCount + fragmentLength > _maximumLineBytes) throw new InvalidDataException($"App-server message exceeded {_maximumLineBytes} bytes.");
            nextLine.Write(buffered[..fragmentLength]);
            _readIndex += fragmentLength;
            // Skipping the newline makes the next call start on the following line.
            if (lineLength >= 0) { _readIndex++; return Decode(nextLine.WrittenSpan); }
        }
    }
    /// <summary>
    /// One trailing carriage return is dropped so CRLF and LF lines decode alike.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> bytes) { if (!bytes.IsEmpty && bytes[^1] == (byte)'\r') bytes = bytes[..^1]; return System.Text.Encoding.UTF8.GetString(bytes); }
}
