/*
 * Hashes a file or a text with several algorithms at once, returning lowercase hex per algorithm
 * in the requested order. The file path reads the file once, in 1 MiB async chunks, and feeds each
 * chunk to every hasher, reporting the fraction read so far. CRC32 has no IncrementalHash, so a
 * private table-driven class computes it alongside the others. Algorithm names must match the
 * listed names exactly.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selmelia.Modules.TextTools;

/// <summary>
/// 一次哈希结果。
/// </summary>
public sealed class HashResult
{
    public string Algorithm { get; set; } = string.Empty;
    public string Hex { get; set; } = string.Empty;
}

/// <summary>
/// 流式多算法文件哈希：一次读取，同时喂入多个算法，避免大文件多次遍历磁盘。
/// 支持 MD5 / SHA-1 / SHA-256 / SHA-384 / SHA-512 / CRC32。
/// </summary>
public static class HashCalculator
{
    public static readonly string[] SupportedAlgorithms = new[]
    {
        "MD5", "SHA-1", "SHA-256", "SHA-384", "SHA-512", "CRC32",
    };

    /// <summary>
    /// 同时计算文件的多种哈希。progress 回调进度 0..1。
    /// 磁盘 I/O 异步执行，UI 线程保持响应。
    /// </summary>
    public static async Task<List<HashResult>> ComputeFileHashesAsync(
        string filePath,
        IReadOnlyList<string> algorithms,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // 构建各算法的增量计算器（CRC32 无原生增量类，单独处理）
        var results = new List<HashResult>();
        // Each entry has either an IncrementalHash or a Crc32, never both. An unrecognized name
        // throws ArgumentException here, before the file is opened.
        var states = new List<(string Name, IncrementalHash? Hasher, Crc32? Crc)>();
        foreach (var algo in algorithms)
        {
            if (algo == "CRC32")
                states.Add((algo, null, new Crc32()));
            else
                states.Add((algo, CreateIncremental(algo), null));
        }

        try
        {
            byte[]? buffer = null;
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            await using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite, 1024 * 1024, useAsync: true))
            {
                var totalLength = fs.Length;
                buffer = new byte[1024 * 1024];
                long read = 0;
                while (true)
                {
                    // Cancellation surfaces as an exception from ReadAsync. The finally block
                    // still disposes the hashers.
                    var n = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    if (n <= 0) break;
                    foreach (var (_, hasher, crc) in states)
                    {
                        hasher?.AppendData(buffer, 0, n);
                        crc?.Append(buffer, 0, n);
                    }
                    read += n;
                    // An empty file reports no progress and yields the digests of empty input. For
                    // a 3 MiB file, the reports are about 0.33, 0.67 and 1.0.
                    if (totalLength > 0) progress?.Report((double)read / totalLength);
                }
                buffer = null;
            }

            foreach (var (name, hasher, crc) in states)
            {
                // IncrementalHash output is lowercased hex. CRC32 is formatted as exactly eight
                // lowercase hex digits, zero-padded.
                var hex = hasher is not null
                    ? Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant()
                    : crc!.Value.ToString("x8");
                results.Add(new HashResult { Algorithm = name, Hex = hex });
            }
        }
        finally
        {
            foreach (var (_, hasher, _) in states)
                hasher?.Dispose();
        }

        return results;
    }

    /// <summary>
    /// 对一段文本计算所有算法（同步，体积小无需 I/O）。
    /// </summary>
    public static List<HashResult> ComputeTextHashes(string text, IReadOnlyList<string> algorithms)
    {
        // A null text is hashed as the empty string, and text is encoded as UTF-8 bytes.
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var results = new List<HashResult>();
        foreach (var algo in algorithms)
        {
            if (algo == "CRC32")
            {
                var crc = new Crc32();
                crc.Append(bytes, 0, bytes.Length);
                results.Add(new HashResult { Algorithm = algo, Hex = crc.Value.ToString("x8") });
            }
            else
            {
                using var hasher = CreateIncremental(algo);
                hasher.AppendData(bytes);
                results.Add(new HashResult
                {
                    Algorithm = algo,
                    Hex = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant(),
                });
            }
        }
        return results;
    }

    /// <summary>
    /// Matching is case-sensitive, so "sha-256" throws.
    /// </summary>
    private static IncrementalHash CreateIncremental(string algorithm) => algorithm switch
    {
        "MD5" => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
        "SHA-1" => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
        "SHA-256" => IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
        "SHA-384" => IncrementalHash.CreateHash(HashAlgorithmName.SHA384),
        "SHA-512" => IncrementalHash.CreateHash(HashAlgorithmName.SHA512),
        _ => throw new ArgumentException("Unknown hash algorithm: " + algorithm),
    };

    /// <summary>
    /// 纯 C# 的 CRC32（标准反射版）。
    /// </summary>
    private sealed class Crc32
    {
        private static readonly uint[] Table = BuildTable();
        /// <summary>
        /// The register starts with all bits set, and Value inverts it on read. Value can be read
        /// at any point without changing the state.
        /// </summary>
        private uint _state = 0xFFFFFFFFu;

        public uint Value => _state ^ 0xFFFFFFFFu;

        public void Append(byte[] buffer, int offset, int count)
        {
            // Each byte takes one table lookup: the low byte of the state XOR the input selects an
            // entry, which is XORed with the state shifted right by eight.
            for (int i = offset; i < offset + count; i++)
                _state = Table[(int)((_state ^ buffer[i]) & 0xFF)] ^ (_state >> 8);
        }

        private static uint[] BuildTable()
        {
            var t = new uint[256];
            // Each entry runs eight shift-right steps on its byte value, XORing in the polynomial
            // whenever the bit shifted out is 1. Entry 0 stays 0.
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }
    }
}
