/*
 * Pulls plain text out of a legacy .doc byte array. Extract checks the container header, then asks
 * the private CompoundFile reader for the WordDocument and table streams. It walks the FIB to find
 * the piece table, and PieceText stitches each piece's characters out of the WordDocument bytes.
 * Clean then maps Word control characters to newlines and tabs. Outcomes are McpExtractResult
 * values: Failed, Empty or Success. Argument, index and invalid-data exceptions raised while
 * parsing are turned into a failed result.
 */
using System.Buffers.Binary;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 옛 Word(.doc, Word 97-2003) 본문 글 뽑기. 복합 파일(CFB) 안의 WordDocument 스트림과 표 스트림(0Table/1Table)을
/// 읽고, FIB 의 조각 표(Clx → PlcPcd)를 따라 글을 잇는다. 서식·표·그림은 버리고 글만 남긴다.
/// </summary>
public static class LegacyWordTextExtractor
{
    /// <summary>
    /// Compared with the first eight bytes of the input.
    /// </summary>
    private static readonly byte[] CfbSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    /// <summary>
    /// Marks the end of a sector chain. Chain and MiniChain also stop at any value from 0xFFFFFFFA
    /// up.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;
    /// <summary>
    /// PieceText stops adding pieces once the builder reaches this length, so the last piece may
    /// push past it.
    /// </summary>
    private const int MaxChars = 5_000_000;

    public static McpExtractResult Extract(byte[] data)
    {
        try
        {
            // The header reads reach 0x4C plus 109 four-byte slots, which is exactly 512 bytes, so
            // shorter input cannot be parsed.
            if (data.Length < 512 || !data.AsSpan(0, 8).SequenceEqual(CfbSignature))
                return McpExtractResult.Failed("DOC 형식 아님 (복합 파일 서명 없음)");
            var cfb = new CompoundFile(data);
            var word = cfb.Stream("WordDocument");
            // A missing, short or mismatched stream fails here, before any FIB offsets are read.
            if (word is null || word.Length < 0x200 || BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC)
                return McpExtractResult.Failed("WordDocument 스트림 없음 (DOC 형식 아님)");
            // In the flags word, bit 0x0100 marks encryption and bit 0x0200 chooses 1Table over
            // 0Table.
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x0A));
            if ((flags & 0x0100) != 0) return McpExtractResult.Failed("암호화된 문서");
            var table = cfb.Stream((flags & 0x0200) != 0 ? "1Table" : "0Table");
            if (table is null) return McpExtractResult.Failed("표 스트림 없음");

            // FIB: 고정부 32바이트 → fibRgW(csw) → fibRgLw(cslw) → fibRgFcLcb. fcClx/lcbClx 는 33번째 쌍.
            var pos = 32;
            // Each variable block starts with a 2-byte count. With counts 14 and 22, pos goes 32 →
            // 62 → 152, then 154 after the FcLcb count, and fcClx is read at 154 + 264 = 418.
            pos += 2 + BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(pos)) * 2;
            pos += 2 + BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(pos)) * 4;
            pos += 2;
            // Each FcLcb pair is 8 bytes (offset, then length), so pair 33 begins 264 bytes into
            // the block.
            var fcClx = (int)BinaryPrimitives.ReadUInt32LittleEndian(word.AsSpan(pos + 33 * 8));
            var lcbClx = (int)BinaryPrimitives.ReadUInt32LittleEndian(word.AsSpan(pos + 33 * 8 + 4));
            // A uint above int.MaxValue becomes negative after the cast, so these checks also
            // reject it before slicing.
            if (lcbClx <= 0 || fcClx < 0 || fcClx + lcbClx > table.Length) return McpExtractResult.Failed("조각 표 위치가 잘못됨");

            var text = PieceText(word, table.AsSpan(fcClx, lcbClx));
            var clean = Clean(text);
            return clean.Length == 0 ? McpExtractResult.Empty() : McpExtractResult.Success(clean);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            // Only the exception type name goes into the message.
            return McpExtractResult.Failed("DOC 읽기 실패: " + ex.GetType().Name);
        }
    }

    private static string PieceText(byte[] word, ReadOnlySpan<byte> clx)
    {
        var i = 0;
        // A Prc entry is one type byte, a 2-byte size, and that many bytes.
        while (i < clx.Length && clx[i] == 0x01)   // Prc: 건너뛴다
            i += 3 + BinaryPrimitives.ReadUInt16LittleEndian(clx[(i + 1)..]);
        // After the Prc entries a Pcdt (0x02) must follow. Anything else throws, which Extract
        // reports as a failure.
        if (i >= clx.Length || clx[i] != 0x02) throw new InvalidDataException("Pcdt");
        var lcb = (int)BinaryPrimitives.ReadUInt32LittleEndian(clx[(i + 1)..]);
        var plc = clx.Slice(i + 5, lcb);
        // The piece list holds n+1 four-byte character positions, then n eight-byte descriptors,
        // so lcb = 12n + 4. For lcb 28, n is 2, positions sit at 0, 4 and 8, and descriptors at 12
        // and 20.
        var n = (lcb - 4) / 12;
        var sb = new StringBuilder();
        for (var k = 0; k < n && sb.Length < MaxChars; k++)
        {
            var cpStart = (int)BinaryPrimitives.ReadUInt32LittleEndian(plc[(k * 4)..]);
            var cpEnd = (int)BinaryPrimitives.ReadUInt32LittleEndian(plc[((k + 1) * 4)..]);
            var pcd = plc[((n + 1) * 4 + k * 8)..];
            // The file offset sits 2 bytes into the descriptor.
            var fc = BinaryPrimitives.ReadUInt32LittleEndian(pcd[2..]);
            var count = cpEnd - cpStart;
            // Pieces with zero or negative length are skipped.
            if (count <= 0) continue;
            if ((fc & 0x40000000) != 0)
            {
                // With bit 0x40000000 set, characters are single bytes at half the remaining
                // value. For example, 0x40000800 gives offset 0x400. The count is clamped to the
                // bytes left.
                var offset = (int)((fc & ~0x40000000u) / 2);
                count = Math.Min(count, word.Length - offset);
                sb.Append(Encoding.Latin1.GetString(word, offset, count));
            }
            else
            {
                // Otherwise characters are UTF-16 at the raw offset, and the count is clamped to
                // whole characters left in the stream.
                var offset = (int)fc;
                count = Math.Min(count, (word.Length - offset) / 2);
                sb.Append(Encoding.Unicode.GetString(word, offset, count * 2));
            }
        }
        return sb.ToString();
    }

    /// <summary>단락 끝(\r)은 줄바꿈, 칸 끝(0x07)은 탭, 필드 표시(0x13~0x15)와 그 밖의 제어 문자는 버린다.</summary>
    private static string Clean(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            switch (c)
            {
                case '\r': case '\v': case '\f': sb.Append('\n'); break;
                case '\u0007': sb.Append('\t'); break;
                case '\t': case '\n': sb.Append(c); break;
                default:
                    if (!char.IsControl(c)) sb.Append(c);
                    break;
            }
        }
        // Trimming lets a document of only whitespace and control characters come out as Empty.
        return sb.ToString().Trim();
    }

    /// <summary>읽기 전용 복합 파일(CFB) — 이름으로 스트림 하나를 꺼낸다.</summary>
    private sealed class CompoundFile
    {
        private readonly byte[] _data;
        private readonly int _sectorSize;
        private readonly int _miniSectorSize;
        private readonly uint _miniCutoff;
        /// <summary>
        /// The whole FAT flattened into one list, indexed by sector id.
        /// </summary>
        private readonly List<uint> _fat = new();
        private readonly List<uint> _miniFat = new();
        /// <summary>
        /// One tuple per 128-byte directory entry in file order. Entry 0 is read as the root whose
        /// chain holds the mini stream.
        /// </summary>
        private readonly List<(string Name, byte Type, uint Start, long Size)> _entries = new();
        /// <summary>
        /// Loaded on the first mini-stream read and reused afterwards.
        /// </summary>
        private byte[]? _miniStream;

        public CompoundFile(byte[] data)
        {
            _data = data;
            // Sector sizes are 2 to the power of the header's shift values. A shift of 9 gives 512
            // bytes.
            _sectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x1E));
            _miniSectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x20));
            // Streams smaller than this cutoff are read from the mini stream.
            _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x38));

            // DIFAT: 머리의 109칸 + 이어지는 DIFAT 섹터들 → FAT 섹터 목록.
            var fatSectors = new List<uint>();
            // The header holds the first 109 FAT sector ids. Marker values are skipped.
            for (var i = 0; i < 109; i++)
            {
                var sid = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x4C + i * 4));
                if (sid < 0xFFFFFFFA) fatSectors.Add(sid);
            }
            var difat = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x44));
            var perSector = _sectorSize / 4;
            // In each further DIFAT sector, the last 4 bytes point to the next one. The guard caps
            // the walk at 10,000 sectors in case the links loop.
            for (var guard = 0; difat < 0xFFFFFFFA && guard < 10_000; guard++)
            {
                var sector = Sector(difat);
                for (var i = 0; i < perSector - 1; i++)
                {
                    var sid = BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]);
                    if (sid < 0xFFFFFFFA) fatSectors.Add(sid);
                }
                difat = BinaryPrimitives.ReadUInt32LittleEndian(sector[((perSector - 1) * 4)..]);
            }
            foreach (var sid in fatSectors)
            {
                var sector = Sector(sid);
                // Each FAT sector adds perSector entries, for example 128 for 512-byte sectors.
                for (var i = 0; i < perSector; i++) _fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]));
            }

            // The mini FAT chain is read in full, 4 bytes per entry.
            var miniFat = Chain(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x3C)), long.MaxValue);
            for (var i = 0; i + 4 <= miniFat.Length; i += 4) _miniFat.Add(BinaryPrimitives.ReadUInt32LittleEndian(miniFat.AsSpan(i)));

            var dir = Chain(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x30)), long.MaxValue);
            for (var off = 0; off + 128 <= dir.Length; off += 128)
            {
                var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(off + 0x40));
                // The stored name length counts bytes, including a 2-byte terminator, and is
                // capped at 64 bytes. Type is at 0x42, start sector at 0x74, and size at 0x78 (low
                // 32 bits only).
                var name = nameLen >= 2 ? Encoding.Unicode.GetString(dir, off, Math.Min(nameLen, (ushort)64) - 2) : string.Empty;
                _entries.Add((name, dir[off + 0x42], BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(off + 0x74)),
                    (long)BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(off + 0x78))));
            }
        }

        private ReadOnlySpan<byte> Sector(uint sid)
        {
            // Sector ids count from after the header block, so sid 0 with 512-byte sectors starts
            // at byte 512. Out-of-range ids throw.
            var offset = (long)(sid + 1) * _sectorSize;
            if (offset + _sectorSize > _data.Length) throw new InvalidDataException("sector");
            return _data.AsSpan((int)offset, _sectorSize);
        }

        private byte[] Chain(uint start, long size)
        {
            using var ms = new MemoryStream();
            // The next id comes from the FAT, and an id beyond the FAT ends the chain.
            for (var sid = start; sid != EndOfChain && sid < 0xFFFFFFFA && ms.Length < size; sid = _fat.Count > sid ? _fat[(int)sid] : EndOfChain)
            {
                // Output larger than the whole file can only come from a cycle, so reading stops
                // with an error.
                if (ms.Length > _data.Length) throw new InvalidDataException("chain loop");
                ms.Write(Sector(sid));
            }
            var bytes = ms.ToArray();
            // The last sector is padded, so the bytes are trimmed to the requested size.
            return size < bytes.Length ? bytes[..(int)size] : bytes;
        }

        private byte[] MiniChain(uint start, long size)
        {
            _miniStream ??= _entries.Count > 0 ? Chain(_entries[0].Start, long.MaxValue) : [];
            using var ms = new MemoryStream();
            for (var sid = start; sid != EndOfChain && sid < 0xFFFFFFFA && ms.Length < size; sid = _miniFat.Count > sid ? _miniFat[(int)sid] : EndOfChain)
            {
                // Mini sector offsets are positions inside the mini stream, not the file.
                var offset = (long)sid * _miniSectorSize;
                if (offset + _miniSectorSize > _miniStream.Length || ms.Length > _data.Length) throw new InvalidDataException("mini sector");
                ms.Write(_miniStream, (int)offset, _miniSectorSize);
            }
            var bytes = ms.ToArray();
            return size < bytes.Length ? bytes[..(int)size] : bytes;
        }

        public byte[]? Stream(string name)
        {
            foreach (var e in _entries)
            {
                if (e.Type != 2 || !string.Equals(e.Name, name, StringComparison.Ordinal)) continue;
                // Only type-2 entries whose name matches exactly are taken, and the first match
                // wins.
                return e.Size < _miniCutoff ? MiniChain(e.Start, e.Size) : Chain(e.Start, e.Size);
            }
            return null;
        }
    }
}
