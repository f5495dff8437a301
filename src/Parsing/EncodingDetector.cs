using System.Text;

namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>Tells UTF-8 log files from those written in a legacy single-byte code page.</summary>
public static class EncodingDetector
{
    /// <summary>The one UTF-8 instance handed out, so callers may compare by reference.</summary>
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// UTF-8 when the first <paramref name="maxBytes"/> bytes of the file are valid UTF-8, else
    /// Latin-1. A sequence cut at the end of the probe is no fault, and an empty file is UTF-8.
    /// </summary>
    public static Encoding DetectFile(string path, int maxBytes)
    {
        var buffer = new byte[maxBytes];
        var count = 0;
        using (var stream = LogFileAccess.OpenRead(path))
        {
            int read;
            while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
            {
                count += read;
            }
        }

        // Without a flush the decoder keeps an incomplete trailing sequence instead of failing on it.
        var decoder = new UTF8Encoding(false, throwOnInvalidBytes: true).GetDecoder();
        try
        {
            decoder.GetCharCount(buffer, 0, count, flush: false);
            return Utf8NoBom;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1;
        }
    }
}
