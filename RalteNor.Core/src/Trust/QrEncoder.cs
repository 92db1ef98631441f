/*
 * Builds a byte-mode QR symbol at error-correction level L and can render it as text. Encode picks
 * the smallest version whose capacity fits the UTF-8 bytes, then works on two parallel matrices:
 * matrix holds module colours, and reserved marks function-pattern modules so that data placement
 * and masking pass over them. The steps run in a fixed order. First the finder, timing, format,
 * dark-module, alignment and version areas are placed or reserved. Next the data and Reed–Solomon
 * codewords are laid in and the single checkerboard mask is applied. Format and version bits are
 * written last. RenderToText packs two matrix rows into each output line.
 */
using System.Text;

namespace RalteNor.Core.Trust;

/// <summary>
/// Ren managed QR-kodegenerator uten eksterne NuGet-avhengigheter.
/// Dekker QR-code versjon 1–40 i byte-modus.
/// Brukes til offline proof-QR og sertifikat-kode.
/// </summary>
public static class QrEncoder
{
    /// <summary>
    /// Genererer en QR-kode for gitt data.
    /// </summary>
    /// <param name="data">Data som skal kodes (maks 2953 UTF-8 bytes for versjon 40).</param>
    /// <returns>2D-bool-matrise der true = svart modul, false = hvit modul eller null ved feil.</returns>
    public static bool[,] Encode(string data)
    {
        // Both empty input and input beyond the version-40 capacity return null despite the
        // non-nullable return type, so callers must check for null.
        if (string.IsNullOrEmpty(data)) return null!;

        // Capacity is counted in UTF-8 bytes, not characters, so a non-ASCII letter such as "æ"
        // uses two bytes.
        var bytes = Encoding.UTF8.GetBytes(data);
        if (bytes.Length > 2953) return null!; // Maks for versjon 40

        var version = GetMinVersion(bytes.Length);
        if (version < 0) return null!;

        // Version 1 gives a 21x21 matrix and version 40 gives 177x177.
        var size = 17 + version * 4;
        var matrix = new bool[size, size];
        var reserved = new bool[size, size];

        // Finder-mønstre i tre hjørner
        PlaceFinderPattern(matrix, reserved, 0, 0);
        // Coordinates are (row, column), so these calls place the top-right and then the
        // lower-left finder.
        PlaceFinderPattern(matrix, reserved, size - 7, 0);
        PlaceFinderPattern(matrix, reserved, 0, size - 7);

        PlaceTimingPatterns(matrix, reserved, size);
        // Everything reserved before PlaceDataBits runs is skipped when data modules are filled.
        ReserveFormatAreas(reserved, size);

        // The dark module sits at row 4*version+9, which is the same as size-8, in column 8, just
        // above the lower-left format area.
        var darkModule = 4 * version + 9;
        matrix[darkModule, 8] = true;
        reserved[darkModule, 8] = true;

        // Version 1 has no alignment patterns; GetAlignmentPositions also returns an empty array
        // for it.
        if (version >= 2)
        {
            var alignmentPositions = GetAlignmentPositions(version);
            for (var r = 0; r < alignmentPositions.Length; r++)
            {
                for (var c = 0; c < alignmentPositions.Length; c++)
                {
                    // Centres that fall on a finder corner are skipped. For version 2 the
                    // positions are 6 and 18 with size 25, so only the pattern at (18, 18) is
                    // drawn.
                    if (!IsFinderArea(alignmentPositions[r], alignmentPositions[c], size))
                    {
                        PlaceAlignmentPattern(matrix, reserved, alignmentPositions[r], alignmentPositions[c]);
                    }
                }
            }
        }

        if (version >= 7)
        {
            // The version areas are only reserved here and are filled by PlaceVersionInfo at the
            // end.
            ReserveVersionAreas(reserved, size);
        }

        var dataBits = AddErrorCorrection(EncodeDataBits(bytes, version), version);
        PlaceDataBits(matrix, reserved, dataBits, size);

        // The mask runs after data placement and before the format bits, and it leaves every
        // reserved module untouched.
        ApplyMask(matrix, reserved, size);

        PlaceFormatInfo(matrix, size);
        if (version >= 7)
        {
            PlaceVersionInfo(matrix, version, size);
        }

        return matrix;
    }

    /// <summary>
    /// Renderer QR-kode-matrisen til Unicode half-block tekst for visning i CLI/TUI.
    /// Bruker ▀▄█ og mellomrom for pixel-par.
    /// </summary>
    public static string RenderToText(bool[,] matrix)
    {
        var size = matrix.GetLength(0);
        var sb = new StringBuilder();

        // Each text line covers two matrix rows. With an odd size, the last line has only a top
        // row, and its missing bottom row counts as white.
        for (var row = 0; row < size; row += 2)
        {
            for (var col = 0; col < size; col++)
            {
                var topBlack = matrix[row, col];
                var bottomBlack = (row + 1 < size) && matrix[row + 1, col];

                if (topBlack && bottomBlack)
                {
                    sb.Append('█');
                }
                else if (topBlack)
                {
                    sb.Append('▀');
                }
                else if (bottomBlack)
                {
                    sb.Append('▄');
                }
                else
                {
                    sb.Append(' ');
                }
            }
            // No margin is added around the symbol; any quiet zone must come from the surrounding
            // output.
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static int GetMinVersion(int byteCount)
    {
        // Entry v holds the byte capacity of version v+1, which is the data codewords minus mode
        // and count overhead. For version 1, 19 codewords give 152 bits, minus 4+8 is 140 bits, or
        // 17 whole bytes. For version 10, 274*8-4-16 is 2172 bits, or 271 bytes.
        var capacityTable = new[] { 17, 32, 53, 78, 106, 134, 154, 192, 230, 271, 321, 367, 425, 458, 520, 586, 644, 718, 792, 858, 929, 1003, 1091, 1171, 1273, 1367, 1465, 1528, 1628, 1732, 1840, 1952, 2068, 2188, 2303, 2431, 2563, 2699, 2809, 2953 };

        // Example: 17 bytes returns version 1, and 18 bytes returns version 2.
        for (var v = 0; v < capacityTable.Length; v++)
        {
            if (byteCount <= capacityTable[v])
                return v + 1;
        }

        return -1;
    }

    private static void PlaceFinderPattern(bool[,] matrix, bool[,] reserved, int row, int col)
    {
        // The loop spans 9x9 cells: the 7x7 finder plus a one-module separator ring, clipped where
        // it runs off the matrix edge.
        for (var dr = -1; dr <= 7; dr++)
        {
            for (var dc = -1; dc <= 7; dc++)
            {
                var r = row + dr;
                var c = col + dc;
                if (r < 0 || r >= matrix.GetLength(0) || c < 0 || c >= matrix.GetLength(1))
                    continue;

                reserved[r, c] = true;

                // The outer 7x7 ring and the 3x3 centre are dark; the ring between them and the
                // separator cells are white.
                bool isFinder = (dr >= 0 && dr <= 6 && dc >= 0 && dc <= 6) &&
                    (dr == 0 || dr == 6 || dc == 0 || dc == 6 || (dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4));

                matrix[r, c] = isFinder;
            }
        }
    }

    private static void PlaceTimingPatterns(bool[,] matrix, bool[,] reserved, int size)
    {
        // The timing line runs between the finders, from index 8 to size-9, with dark modules at
        // even indices; for version 1 that is indices 8 to 12.
        for (var i = 8; i < size - 8; i++)
        {
            matrix[6, i] = (i % 2) == 0;
            reserved[6, i] = true;
            matrix[i, 6] = (i % 2) == 0;
            reserved[i, 6] = true;
        }
    }

    private static void ReserveFormatAreas(bool[,] reserved, int size)
    {
        // This reserves row 8 columns 0–8 and column 8 rows 0–8 around the top-left finder, row 8
        // in the last eight columns, and column 8 in the last seven rows.
        for (var i = 0; i <= 8; i++)
        {
            reserved[8, i] = true;
            reserved[i, 8] = true;
            if (i < 8)
            {
                reserved[8, size - 1 - i] = true;
            }
            if (i < 7)
            {
                reserved[size - 1 - i, 8] = true;
            }
        }
        // Row size-8 in column 8 is the dark module's cell, which Encode also reserves.
        reserved[size - 8, 8] = true;
    }

    private static void ReserveVersionAreas(bool[,] reserved, int size)
    {
        // These are two 6x3 blocks: rows 0–5 in columns size-11 to size-9, and the mirrored block
        // below the top-left area on the left side.
        for (var r = 0; r < 6; r++)
        {
            for (var c = 0; c < 3; c++)
            {
                reserved[r, size - 11 + c] = true;
                reserved[size - 11 + c, r] = true;
            }
        }
    }

    private static int[] GetAlignmentPositions(int version)
    {
        if (version == 1) return Array.Empty<int>();

        // The last pattern sits at size-7. Example: version 7 gives numAlign 2 and maxPos 38,
        // step 16, so the positions are 6, 22 and 38.
        var numAlign = version / 7 + 1;
        // The last position equals size-7, which lines the final pattern up with the inner edge of
        // the finders.
        var maxPos = 4 * version + 10;
        var firstPos = 6;

        var positions = new List<int> { firstPos };

        // Versions 2–6 get only 6 and the last position. Example for version 14: numAlign is 3 and
        // maxPos is 66, and the step is (56+6+3)/6*2 = 20, giving 6, 26, 46 and 66.
        if (numAlign > 1)
        {
            // The standard's even step between the inner patterns; version 32 is its one exception.
            var adjustedStep = version == 32 ? 26 : (version * 4 + numAlign * 2 + 3) / (numAlign * 2) * 2;

            for (var i = numAlign - 1; i >= 1; i--)
            {
                positions.Add(maxPos - i * adjustedStep);
            }
        }

        positions.Add(maxPos);
        positions.Sort();
        return positions.ToArray();
    }

    private static bool IsFinderArea(int row, int col, int size)
    {
        // A position counts as a finder area when it lies within the 9x9 corner blocks at the
        // top-left, top-right or lower-left.
        return (row < 9 && col < 9) || (row < 9 && col > size - 9) || (row > size - 9 && col < 9);
    }

    private static void PlaceAlignmentPattern(bool[,] matrix, bool[,] reserved, int row, int col)
    {
        for (var dr = -2; dr <= 2; dr++)
        {
            for (var dc = -2; dc <= 2; dc++)
            {
                var r = row + dr;
                var c = col + dc;
                if (r < 0 || r >= matrix.GetLength(0) || c < 0 || c >= matrix.GetLength(1))
                    continue;

                reserved[r, c] = true;
                // This draws a 5x5 pattern: a dark border ring, a white ring inside it, and a dark
                // centre.
                matrix[r, c] = Math.Abs(dr) == 2 || Math.Abs(dc) == 2 || (dr == 0 && dc == 0);
            }
        }
    }

    private static List<bool> EncodeDataBits(byte[] data, int version)
    {
        var bits = new List<bool>();

        // These four bits are the byte-mode indicator 0100.
        bits.AddRange(new[] { false, true, false, false });

        // The byte count is written in 8 bits for versions 1–9 and in 16 bits otherwise, most
        // significant bit first; 5 bytes at version 1 give 00000101.
        var charCountBits = version <= 9 ? 8 : 16;
        for (var i = charCountBits - 1; i >= 0; i--)
        {
            bits.Add(((data.Length >> i) & 1) == 1);
        }

        foreach (var b in data)
        {
            for (var i = 7; i >= 0; i--)
            {
                bits.Add(((b >> i) & 1) == 1);
            }
        }

        var totalDataBits = GetTotalDataBits(version);

        // The terminator is up to four zero bits, cut short when the capacity is already full.
        for (var i = 0; i < 4 && bits.Count < totalDataBits; i++)
            bits.Add(false);

        // The stream is padded with zeros to a whole byte, so the later conversion to codewords
        // divides evenly.
        while (bits.Count % 8 != 0 && bits.Count < totalDataBits)
            bits.Add(false);

        byte[] padBytes = { 0xEC, 0x11 };
        var padIndex = 0;
        // The two pad bytes alternate until the capacity is reached. Example: "A" at version 1
        // gives 4+8+8 = 20 bits, the terminator brings it to 24, and 16 pad bytes fill the
        // remaining 128 bits of 152.
        while (bits.Count < totalDataBits)
        {
            var padByte = padBytes[padIndex % 2];
            for (var i = 7; i >= 0; i--)
            {
                if (bits.Count >= totalDataBits) break;
                bits.Add(((padByte >> i) & 1) == 1);
            }
            padIndex++;
        }

        return bits;
    }

    /// <summary>
    /// Splits the data codewords into the level-L blocks of the version, adds each block's
    /// Reed–Solomon codewords and interleaves them: the data codewords block by block, column by
    /// column, then the error-correction codewords the same way.
    /// </summary>
    private static List<bool> AddErrorCorrection(List<bool> dataBits, int version)
    {
        // Entry v holds the level-L value for version v+1.
        var ecPerBlockTable = new[] { 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 };
        var blockCountTable = new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25 };
        var blockCount = blockCountTable[version - 1];

        // dataBits always holds a multiple of 8 bits here, so this division has no remainder.
        var data = new byte[dataBits.Count / 8];
        for (var i = 0; i < dataBits.Count; i++)
        {
            if (dataBits[i]) data[i / 8] |= (byte)(0x80 >> (i % 8));
        }

        // The short blocks come first; the last data.Length % blockCount blocks hold one codeword
        // more.
        var shortLength = data.Length / blockCount;
        // Example for version 10: 274 codewords in 4 blocks gives shortLength 68 and firstLong 2,
        // so blocks 2 and 3 hold 69 codewords each.
        var firstLong = blockCount - data.Length % blockCount;
        var dataBlocks = new List<byte[]>();
        var ecBlocks = new List<byte[]>();
        var offset = 0;
        for (var b = 0; b < blockCount; b++)
        {
            var block = data[offset..(offset + shortLength + (b >= firstLong ? 1 : 0))];
            offset += block.Length;
            dataBlocks.Add(block);
            // Every block gets the same number of error-correction codewords, taken from the
            // table; version 1 has a single block with 7.
            ecBlocks.Add(ReedSolomonRemainder(block, ecPerBlockTable[version - 1]));
        }

        var bits = new List<bool>();
        foreach (var blocks in new[] { dataBlocks, ecBlocks })
        {
            // The last block is the longest, so its length bounds the columns; shorter blocks are
            // skipped in the final column.
            for (var i = 0; i < blocks[^1].Length; i++)
            {
                foreach (var block in blocks.Where(block => i < block.Length))
                {
                    for (var bit = 7; bit >= 0; bit--)
                    {
                        bits.Add(((block[i] >> bit) & 1) == 1);
                    }
                }
            }
        }

        return bits;
    }

    /// <summary>
    /// The remainder of data(x)·x^degree divided by the generator (x-α^0)(x-α^1)…(x-α^(degree-1))
    /// over GF(256).
    /// </summary>
    private static byte[] ReedSolomonRemainder(byte[] data, int degree)
    {
        // Generator coefficients, highest power first, its leading 1 left out.
        var generator = new byte[degree];
        // The generator starts as the polynomial 1, stored in the last slot.
        generator[degree - 1] = 1;
        byte root = 1;
        for (var i = 0; i < degree; i++)
        {
            for (var j = 0; j < degree; j++)
            {
                // Each outer pass multiplies the running product by (x + root), shifting the
                // coefficients one place toward the front; root doubles each pass, so it runs
                // through α^0 to α^(degree-1).
                generator[j] = GfMultiply(generator[j], root);
                if (j + 1 < degree) generator[j] ^= generator[j + 1];
            }
            root = GfMultiply(root, 2);
        }

        var remainder = new byte[degree];
        foreach (var b in data)
        {
            // This is shift-register long division: the incoming byte combined with the leading
            // remainder coefficient gives the multiple of the generator to subtract (XOR).
            var factor = (byte)(b ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, degree - 1);
            remainder[degree - 1] = 0;
            for (var i = 0; i < degree; i++)
            {
                remainder[i] ^= GfMultiply(generator[i], factor);
            }
        }
        return remainder;
    }

    /// <summary>Multiplication in GF(256) modulo x^8 + x^4 + x^3 + x^2 + 1.</summary>
    private static byte GfMultiply(byte x, byte y)
    {
        var product = 0;
        for (var i = 7; i >= 0; i--)
        {
            // The product is doubled per bit and reduced when it overflows 8 bits. Example:
            // GfMultiply(2, 128) climbs from 2 to 128, and the last doubling gives 256 ^ 0x11D =
            // 29.
            product = (product << 1) ^ ((product >> 7) * 0x11D);
            product ^= ((y >> i) & 1) * x;
        }
        return (byte)product;
    }

    private static int GetTotalDataBits(int version)
    {
        var table = new[] { 19, 34, 55, 80, 108, 136, 156, 194, 232, 274, 324, 370, 428, 461, 523, 589, 647, 721, 795, 861, 932, 1006, 1094, 1174, 1276, 1370, 1468, 1531, 1631, 1735, 1843, 1955, 2071, 2191, 2306, 2434, 2566, 2702, 2812, 2956 };
        // An out-of-range version yields 0 bits; Encode only passes versions 1–40.
        if (version < 1 || version > 40) return 0;
        return table[version - 1] * 8;
    }

    private static void PlaceDataBits(bool[,] matrix, bool[,] reserved, List<bool> bits, int size)
    {
        var bitIndex = 0;
        var upward = true;

        // Data fills two-column strips from the right edge, alternating upward and downward.
        // Column 6 holds vertical timing, so it is skipped by moving to column 5, and the strips
        // continue at columns 3 and 1.
        for (var col = size - 1; col >= 0; col -= 2)
        {
            if (col == 6) col = 5;

            var rowStart = upward ? size - 1 : 0;
            var rowEnd = upward ? -1 : size;
            var rowDir = upward ? -1 : 1;

            var row = rowStart;
            while (row != rowEnd)
            {
                // Within each row of a strip, the right column is filled before the left one.
                for (var dc = 0; dc >= -1; dc--)
                {
                    var c = col + dc;
                    if (c < 0 || c >= size) continue;

                    // Once the bits run out, the remaining free modules stay false and are still
                    // inverted by the mask.
                    if (!reserved[row, c] && bitIndex < bits.Count)
                    {
                        matrix[row, c] = bits[bitIndex];
                        bitIndex++;
                    }
                }
                row += rowDir;
            }
            upward = !upward;
        }
    }

    private static void ApplyMask(bool[,] matrix, bool[,] reserved, int size)
    {
        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                if (!reserved[r, c])
                {
                    // Only the pattern where (row + column) is even is applied; no other mask is
                    // tried or scored.
                    if ((r + c) % 2 == 0)
                    {
                        matrix[r, c] = !matrix[r, c];
                    }
                }
            }
        }
    }

    private static void PlaceFormatInfo(bool[,] matrix, int size)
    {
        // This 15-bit word is written unchanged, bit 0 first. Row1/col1 list the module positions
        // around the top-left finder.
        var formatBits = 0b111011111000100;
        // Format bits 0–5 go down column 8, skipping timing row 6 for bit 6 at row 7. Bits 7 and 8
        // sit at (8,8) and (8,7), and bits 9–14 run along row 8 from column 5 to column 0,
        // skipping column 6.
        var row1 = new[] { 0, 1, 2, 3, 4, 5, 7, 8, 8, 8, 8, 8, 8, 8, 8 };
        var col1 = new[] { 8, 8, 8, 8, 8, 8, 8, 8, 7, 5, 4, 3, 2, 1, 0 };

        for (var i = 0; i < 15; i++)
        {
            var bit = ((formatBits >> i) & 1) == 1;
            matrix[row1[i], col1[i]] = bit;
        }

        for (var i = 0; i < 8; i++)
        {
            var bit = ((formatBits >> i) & 1) == 1;
            // Bit i lands in column size-1-i, so the second copy starts at the right edge and
            // moves left.
            matrix[8, size - 1 - i] = bit;
        }

        // Bits 0..7 go along row 8 on the right side; bits 8..14 go into column 8 rows
        // size-7..size-1, below the dark module.
        for (var i = 8; i < 15; i++)
        {
            var bit = ((formatBits >> i) & 1) == 1;
            matrix[size - 15 + i, 8] = bit;
        }
    }

    /// <summary>
    /// Writes the 6 version bits and their 12-bit BCH remainder (generator 0x1F25) into the two
    /// 6x3 areas beside the top-right and lower-left finders, bit 0 first.
    /// </summary>
    private static void PlaceVersionInfo(bool[,] matrix, int version, int size)
    {
        // The 6 version bits are shifted up 12 places and reduced by 0x1F25 whenever bit 11 is
        // set. Example for version 7: the remainder comes out as 0xC94, so versionBits is 0x7C94.
        var remainder = version;
        for (var i = 0; i < 12; i++)
        {
            remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
        }
        var versionBits = version << 12 | remainder;

        for (var i = 0; i < 18; i++)
        {
            var bit = ((versionBits >> i) & 1) == 1;
            // Bit i goes to row i/3, column size-11+i%3 at the top right, and mirrored to row
            // size-11+i%3, column i/3 at the lower left.
            matrix[i / 3, size - 11 + i % 3] = bit;
            matrix[size - 11 + i % 3, i / 3] = bit;
        }
    }
}
