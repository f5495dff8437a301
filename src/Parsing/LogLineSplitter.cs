using System.Text;

namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>
/// Trennt Bytestrom-Bloecke in Logzeilen. Ein Teilstueck am Blockende bleibt gepuffert und
/// schliesst sich mit dem naechsten Block zur vollen Zeile zusammen. CRLF-Enden werden getrimmt.
/// </summary>
public sealed class LogLineSplitter
{
    private readonly Encoding _encoding;

    private byte[] _partial;
    private int _partialLength;
    private long _partialStartOffset;

    /// <summary>Byte-Position des dekodierten Stroms (= Position nach dem letzten gelieferten Block).</summary>
    public long Position { get; private set; }

    /// <summary>Zeilennummer der naechsten vollstaendigen Zeile.</summary>
    public int NextLineNumber { get; private set; }

    /// <summary>True, wenn unvollstaendige Bytes am Blockende gepuffert sind.</summary>
    public bool HasPartial => _partialLength > 0;

    /// <param name="startOffset">Byte-Position, an der das neue Segment beginnt.</param>
    /// <param name="startLineNumber">Zeilennummer der ersten Zeile des neuen Segments.</param>
    public LogLineSplitter(Encoding encoding, long startOffset = 0, int startLineNumber = 1)
    {
        _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        _partial = new byte[512];
        _partialLength = 0;
        _partialStartOffset = startOffset;
        Position = startOffset;
        NextLineNumber = startLineNumber;
    }

    /// <summary>Speist <paramref name="count" /> Bytes ein und liefert alle darin enthaltenen vollstaendigen Zeilen.</summary>
    public IEnumerable<LogLine> Push(byte[] buffer, int count)
    {
        if (buffer == null)
            throw new ArgumentNullException(nameof(buffer));
        if (count < 0 || count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(count));

        var lines = new List<LogLine>();
        var lineStart = 0;

        for (var i = 0; i < count; i++)
        {
            if (buffer[i] != (byte)'\n')
                continue;

            // Bytes of this line in the current block run from lineStart up to, not including, the
            // newline at i.
            var partLength = i - lineStart;
            // A line begun in an earlier block is finished here and reported at the offset where
            // it first started, not at this block's position.
            if (_partialLength > 0)
            {
                AppendPartial(buffer, lineStart, partLength);
                lines.Add(MakeLine(_partial, _partialLength, _partialStartOffset));
                _partialLength = 0;
            }
            else
            {
                // Position still holds the offset of byte 0 of this block, so block index
                // lineStart maps to stream offset Position + lineStart.
                lines.Add(MakeLine(buffer, lineStart, partLength, Position + lineStart));
            }

            lineStart = i + 1;
        }

        var remaining = count - lineStart;
        if (remaining > 0)
        {
            // Only the first fragment of a split line fixes its start offset; later blocks with no
            // newline just append to it.
            if (_partialLength == 0)
                _partialStartOffset = Position + lineStart;
            AppendPartial(buffer, lineStart, remaining);
        }

        // Position moves on only after all offsets for this block are computed, because they rely
        // on its old value.
        Position += count;
        return lines;
    }

    /// <summary>Liefert eine unvollstaendig gebliebene letzte Zeile und leert den Puffer.</summary>
    public LogLine? FlushPartial()
    {
        if (_partialLength == 0)
            return null;

        var line = MakeLine(_partial, _partialLength, _partialStartOffset);
        _partialLength = 0;
        return line;
    }

    /// <summary>Setzt den Splitter fuer ein neues Lese-Segment (nach Pause, Partitionswechsel oder StartFromEnd).</summary>
    public void Reset(long startOffset, int startLineNumber)
    {
        // Any buffered fragment is dropped without being returned, so call FlushPartial first if
        // it is still needed.
        _partialLength = 0;
        _partialStartOffset = startOffset;
        Position = startOffset;
        NextLineNumber = startLineNumber;
    }

    private void AppendPartial(byte[] source, int offset, int length)
    {
        if (length == 0)
            return;

        var needed = _partialLength + length;
        // The buffer doubles until the line fits, e.g. 512 bytes plus 700 needed grows to 2048; it
        // never shrinks.
        if (needed > _partial.Length)
        {
            var newSize = _partial.Length;
            while (newSize < needed)
                newSize *= 2;
            Array.Resize(ref _partial, newSize);
        }

        Buffer.BlockCopy(source, offset, _partial, _partialLength, length);
        _partialLength = needed;
    }

    private LogLine MakeLine(byte[] buffer, int length, long startOffset)
        => MakeLine(buffer, 0, length, startOffset);

    private LogLine MakeLine(byte[] buffer, int offset, int length, long startOffset)
    {
        // Only one trailing CR is dropped, so a CRLF ending yields the bare text and a lone CR
        // inside a line is kept.
        if (length > 0 && buffer[offset + length - 1] == (byte)'\r')
            length--;

        // An empty line still takes a line number, which keeps numbering in step with the newlines
        // in the file.
        var text = length == 0 ? string.Empty : _encoding.GetString(buffer, offset, length);
        return new LogLine(text, startOffset, NextLineNumber++);
    }
}
