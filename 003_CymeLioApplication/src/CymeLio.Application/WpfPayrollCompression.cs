/*
 * Wraps payroll payloads in GZip and unwraps them again, with a size limit on both sides. Compress
 * rejects input above ExpandedLimit. Decode returns input without the GZip magic unchanged. For
 * GZip input it trusts the declared trailer size only after a range check, then decompresses into
 * a buffer of exactly that size.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace CymeLio.Application;

public static class WpfPayrollPayload
{
    public const string CompressionRequired = "PayrollCompressionRequired";
    public const int TransferLimit = 128 * 1024 * 1024;
    public const int ExpandedLimit = 512 * 1024 * 1024;
    public const int CalculationReceiptLimit = 1000000;

    /// <summary>
    /// Null or one-byte input counts as uncompressed; only the two GZip magic bytes 0x1f 0x8b mark
    /// compression.
    /// </summary>
    public static bool IsCompressed(byte[]? payload)
        => payload is {Length: >= 2} && payload[0] == 0x1f && payload[1] == 0x8b;

    public static byte[] Compress(byte[] payload)
    {
        if (payload.Length > ExpandedLimit)
            throw new InvalidDataException("Nội dung lương vượt giới hạn giải nén.");

        using var output = new MemoryStream();
        // leaveOpen is true, so disposing the GZip stream writes its trailer while output stays
        // readable for ToArray.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
            gzip.Write(payload);
        return output.ToArray();
    }

    public static byte[] Decode(byte[]? payload)
    {
        if (!IsCompressed(payload)) return payload!;
        // Eighteen bytes is the smallest GZip stream: a 10-byte header plus an 8-byte trailer. The
        // last four bytes give the declared uncompressed size; zero or anything above
        // ExpandedLimit is rejected.
        if (payload!.Length < 18 || BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(^4)) is > (uint)ExpandedLimit or 0)
            throw new InvalidDataException("Gói lương nén có kích thước không hợp lệ.");

        var expected = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(^4));
        var buffer = new byte[expected];
        using var input = new MemoryStream(payload, false);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        // ReadExactly throws if the data ends before the declared size, and the following ReadByte
        // rejects data longer than declared.
        gzip.ReadExactly(buffer);
        if (gzip.ReadByte() != -1)
            throw new InvalidDataException("Gói lương nén vượt kích thước đã khai báo.");
        return buffer;
    }
}
