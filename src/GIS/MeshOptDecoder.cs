/*
 * Decodes meshopt-format compressed vertex and index buffers, and reverses the octahedral,
 * exponent and quaternion filters on decoded vertex bytes in place. DecodeVertexBuffer checks the
 * header, seeds a running last-vertex from the source tail and decodes fixed-size blocks. Each
 * block is read as one byte stream per byte position of the vertex, unpacked group by group
 * through DecodeBytes and DecodeBytesGroup, then un-zigzagged and summed as deltas.
 * DecodeIndexBuffer walks one code byte per triangle and rebuilds indices from edge and vertex
 * ring buffers, a running next-index counter and varint deltas. The decoders return 0 on success,
 * -1 for bad arguments or headers and -2 for a short or overrun source; the filters are separate
 * calls on already decoded data.
 */
using System;

namespace Lannoro.GIS
{
    /// <summary>
    /// MeshOpt vertex and index buffer decoders, plus filter post-processing.
    /// Vertex buffers must be version 0; index buffers may be version 0 or 1.
    /// </summary>
    internal static class MeshOptDecoder
    {
        // Block sizing (≤256 verts/block, ≤8 KB block footprint)
        private const int kVertexBlockMaxSize = 256;
        /// <summary>
        /// Target byte footprint of one block. The block size is this divided by the vertex size,
        /// so a block's interleaved output never exceeds it, which is why the transposed scratch
        /// array has this length.
        /// </summary>
        private const int kVertexBlockSizeBytes = 8192;

        // Byte grouping
        private const int kByteGroupSize = 16;
        /// <summary>
        /// Most bytes one group can consume: the 4-bit mode takes 8 header bytes plus up to 16
        /// escaped bytes, so checking that this much remains keeps every group read inside the
        /// data.
        /// </summary>
        private const int kByteGroupDecodeLimit = 24;

        // Minimum tail sizes
        private const int kTailMinSizeV0 = 32;
        private const int kTailMinSizeV1 = 24;

        /// <summary>
        /// Decodes a vertex buffer of `vertexCount` verts × `vertexSize`
        /// bytes from meshopt-compressed `source` into `destination`.
        /// Returns 0 on success, non-zero error code on failure.
        /// </summary>
        public static int DecodeVertexBuffer(byte[] destination, int vertexCount, int vertexSize,
                                              byte[] source, int sourceOffset, int sourceSize)
        {
            // Larger sizes would not fit the 256-byte last-vertex buffer.
            if (vertexSize <= 0 || vertexSize > kVertexBlockMaxSize) return -1;
            // The long product avoids int overflow: 10,000,000 vertices of 256 bytes is
            // 2,560,000,000, past int range.
            if (vertexCount < 0 || (long)vertexCount * vertexSize > destination.Length) return -1;
            // Comparing against Length minus size, rather than adding offset and size, keeps the
            // range check free of overflow.
            if (sourceOffset < 0 || sourceSize < 0 || sourceOffset > source.Length - sourceSize) return -2;
            if (sourceSize < 1) return -2;
            byte header = source[sourceOffset];
            // The high nibble must be 0xA and the low nibble, the version, must be 0.
            if ((header & 0xF0) != 0xA0) return -1;   // ctrl == 0xa0
            if ((header & 0x0F) > 0) return -1;       // version 0 only

            // The source after the header byte must hold at least max(vertexSize, 32) bytes, so a
            // 12-byte vertex still needs 32.
            int tailMin = Math.Max(vertexSize, kTailMinSizeV0);
            if (sourceSize - 1 < tailMin) return -2;

            // The last vertexSize bytes of the source are the starting vertex that the first
            // block's deltas are added to.
            int tailOff   = sourceOffset + sourceSize - vertexSize;
            // Allocated at the full 256 bytes so any vertex size fits. DecodeVertexBlock
            // overwrites it with each block's final vertex, carrying the delta base from block to
            // block, so blocks must be decoded in order.
            byte[] lastVertex = new byte[kVertexBlockMaxSize];
            Array.Copy(source, tailOff, lastVertex, 0, vertexSize);

            int vertexBlockSize = GetVertexBlockSize(vertexSize);

            int dataOff = sourceOffset + 1;
            int dataEnd = sourceOffset + sourceSize;
            int i = 0;
            while (i < vertexCount)
            {
                // For 1000 vertices of 12 bytes the block size is 256, so the blocks hold 256,
                // 256, 256 and 232 vertices.
                int blockCount = Math.Min(vertexBlockSize, vertexCount - i);
                dataOff = DecodeVertexBlock(source, dataOff, dataEnd,
                                             destination, i * vertexSize,
                                             blockCount, vertexSize, lastVertex);
                // A negative offset from the block decoder means the data ran out.
                if (dataOff < 0) return -2;
                i += blockCount;
            }
            return 0;
        }

        /// <summary>
        /// Divides the block footprint by the vertex size, rounds down to a multiple of 16 and caps
        /// at 256: 12 bytes gives 682, then 672, capped to 256; 48 bytes gives 170, then 160; 256
        /// bytes gives 32.
        /// </summary>
        private static int GetVertexBlockSize(int vertexSize)
        {
            int n = (kVertexBlockSizeBytes / vertexSize) & ~0xF;
            return n >= kVertexBlockMaxSize ? kVertexBlockMaxSize : n;
        }

        /// <summary>
        /// Maps even codes to non-negative deltas and odd codes to negative ones, modulo 256: 4
        /// becomes 2, 3 becomes 0xFE (-2), and 1 becomes 0xFF (-1).
        /// </summary>
        private static byte Unzigzag8(byte v)
        {
            return (byte)((-(v & 1)) ^ (v >> 1));
        }

        /// <summary>
        /// Decodes one block and returns the source offset after it, or -1 if the data runs out.
        /// Each byte position of the vertex is its own stream of per-vertex deltas; decoded values
        /// are written interleaved into transposed and copied to the destination at the end.
        /// </summary>
        private static int DecodeVertexBlock(byte[] src, int srcOff, int srcEnd,
                                              byte[] dst, int dstOff,
                                              int vertexCount, int vertexSize,
                                              byte[] lastVertex)
        {
            // The byte streams are stored in whole groups of 16, so the count is rounded up: 232
            // vertices read 240 entries in 15 groups, and the last 8 entries are padding.
            int vertexCountAligned = (vertexCount + kByteGroupSize - 1) & ~0xF;
            byte[] buffer  = new byte[kVertexBlockMaxSize];
            byte[] transposed = new byte[kVertexBlockSizeBytes];

            for (int k = 0; k < vertexSize; k++)
            {
                srcOff = DecodeBytes(src, srcOff, srcEnd, buffer, 0, vertexCountAligned);
                if (srcOff < 0) return -1;

                // The delta base for this byte position is the same byte of the previous block's
                // last vertex, or of the source tail for the first block.
                byte last = lastVertex[k];
                for (int i = 0; i < vertexCount; i++)
                {
                    byte v = Unzigzag8(buffer[i]);
                    // Byte arithmetic wraps, so a base of 250 plus a delta of 10 gives 4.
                    last = (byte)(v + last);
                    // Byte k of vertex i lands at i*vertexSize+k, turning the per-position streams
                    // back into interleaved vertices.
                    transposed[i * vertexSize + k] = last;
                }
                // Saved so the next block continues from this block's final value.
                lastVertex[k] = last;
            }
            // Only real vertices are copied; padding entries past vertexCount are dropped.
            Array.Copy(transposed, 0, dst, dstOff, vertexCount * vertexSize);
            return srcOff;
        }

        /// <summary>
        /// Reads one byte stream of bufferSize entries, a multiple of 16. The stream is a header
        /// holding a 2-bit mode per group of 16, followed by the groups in order. Returns the
        /// offset after the last group, or -1 when the data is too short.
        /// </summary>
        private static int DecodeBytes(byte[] data, int dataOff, int dataEnd,
                                        byte[] buffer, int bufOff, int bufferSize)
        {
            // An empty stream consumes no bytes.
            if (bufferSize <= 0) return dataOff;
            int groupCount  = bufferSize / kByteGroupSize;
            // Four 2-bit modes fit in one header byte, so 15 groups need 4 header bytes.
            int headerSize  = (groupCount + 3) / 4;
            if (dataEnd - dataOff < headerSize) return -1;

            int headerOff = dataOff;
            dataOff += headerSize;

            for (int i = 0; i < groupCount; i++)
            {
                if (dataEnd - dataOff < kByteGroupDecodeLimit) return -1;

                // Modes are packed from the low bits up: group 5 sits in header byte 1 at shift 2.
                // The 2-bit value selects 0, 2, 4 or 8 bits per entry from kBitsV0.
                int bitsIdx = (data[headerOff + i / 4] >> ((i % 4) * 2)) & 3;
                int bits    = kBitsV0[bitsIdx];
                dataOff = DecodeBytesGroup(data, dataOff,
                                            buffer, bufOff + i * kByteGroupSize, bits);
                if (dataOff < 0) return -1;
            }
            return dataOff;
        }

        /// <summary>
        /// Unpacks 16 entries at the given bit width and returns the offset after the bytes it
        /// consumed; callers must already have checked that enough data remains.
        /// </summary>
        private static int DecodeBytesGroup(byte[] data, int dataOff,
                                             byte[] buffer, int bufOff, int bits)
        {
            switch (bits)
            {
                // Width 0 means all 16 entries are zero and no bytes are read.
                case 0:
                    for (int i = 0; i < kByteGroupSize; i++) buffer[bufOff + i] = 0;
                    return dataOff;
                // Width 2: four header bytes hold sixteen 2-bit codes, most significant pair
                // first, followed by the escaped full bytes.
                case 2:
                {
                    int headerOff = dataOff;
                    int dataVarOff = dataOff + 4;
                    for (int i = 0; i < 4; i++)
                    {
                        byte hdr = data[headerOff + i];
                        for (int k = 0; k < 4; k++)
                        {
                            byte c = (byte)(hdr >> 6);
                            hdr <<= 2;
                            // Code 3 escapes to the next full byte of the variable section, so a
                            // header byte 0b11010010 yields an escaped byte, then 1, 0 and 2. The
                            // byte-typed shift drops the consumed pair at each step.
                            if (c == 3) buffer[bufOff++] = data[dataVarOff++];
                            else        buffer[bufOff++] = c;
                        }
                    }
                    return dataVarOff;
                }
                // Width 4: eight header bytes hold sixteen nibbles, high nibble first, and nibble
                // 15 escapes to a full byte, so the group uses 8 to 24 bytes.
                case 4:
                {
                    int headerOff  = dataOff;
                    int dataVarOff = dataOff + 8;
                    for (int i = 0; i < 8; i++)
                    {
                        byte hdr = data[headerOff + i];
                        for (int k = 0; k < 2; k++)
                        {
                            byte c = (byte)(hdr >> 4);
                            hdr <<= 4;
                            if (c == 15) buffer[bufOff++] = data[dataVarOff++];
                            else         buffer[bufOff++] = c;
                        }
                    }
                    return dataVarOff;
                }
                case 8:
                    // Width 8 stores the sixteen bytes raw.
                    Array.Copy(data, dataOff, buffer, bufOff, kByteGroupSize);
                    return dataOff + kByteGroupSize;
                default:
                    return dataOff;
            }
        }

        /// <summary>
        /// Decodes a triangle-stream meshopt index buffer. Source layout:
        ///   Byte 0:    0xE0 | version (0 or 1)
        ///   Bytes 1..: one code byte per triangle, then varint-encoded data
        ///   Tail 16:   auxiliary code table
        /// </summary>
        public static int DecodeIndexBuffer(uint[] destination, int indexCount,
                                             byte[] source, int sourceOffset, int sourceSize)
        {
            // indexCount must fit the destination and be a whole number of triangles.
            if (indexCount < 0 || indexCount > destination.Length) return -1;
            if (indexCount % 3 != 0) return -1;
            if (sourceOffset < 0 || sourceSize < 0 || sourceOffset > source.Length - sourceSize) return -2;
            int triangleCount = indexCount / 3;

            // Frame: 1-byte header, one code byte per triangle, kByteGroupSize tail.
            if (sourceSize < 1 + triangleCount + kByteGroupSize) return -2;

            byte header = source[sourceOffset];
            // A high nibble of 0xE marks an index buffer; the low nibble is the version.
            if ((header & 0xF0) != 0xE0) return -1;
            int version = header & 0x0F;
            if (version > 1) return -1;

            // Version 1 reserves vertex codes 13 and 14 for last-index minus one and plus one,
            // leaving 0 to 12 for vertex ring lookups; version 0 uses 0 to 14 for lookups.
            int fecMax = version >= 1 ? 13 : 15;

            // Two parallel 16-entry ring buffers hold recent edges as (edgeFifo0, edgeFifo1)
            // pairs. Every write offset wraps with & 15, so only the last 16 edges and the last 16
            // vertices can be referenced.
            uint[] edgeFifo0 = new uint[kByteGroupSize];
            uint[] edgeFifo1 = new uint[kByteGroupSize];
            int    edgeFifoOff = 0;
            uint[] vertexFifo = new uint[kByteGroupSize];
            int    vertexFifoOff = 0;

            // next is the index the next new vertex receives, and last is the base for
            // varint-coded deltas; both carry across triangles.
            uint next = 0, last = 0;

            int codeOff      = sourceOffset + 1;
            // Triangle codes come first, one byte each, and the variable data follows them. The
            // 16-byte table at the end of the source is read by the 0xF0 to 0xFD codes.
            int dataOff      = sourceOffset + 1 + triangleCount;
            int tailOff      = sourceOffset + sourceSize - kByteGroupSize;
            int codeAuxOff   = tailOff;

            for (int i = 0; i < indexCount; i += 3)
            {
                // Variable data must stop before the tail table; the check runs once before each
                // triangle, not inside each read.
                if (dataOff > tailOff) return -2;
                byte codetri = source[codeOff++];
                // Codes below 0xF0 reuse a stored edge and add one vertex. Codes 0xF0 to 0xFD
                // build a triangle from a table entry. 0xFE and 0xFF carry their own code byte and
                // optional explicit indices.
                if (codetri < 0xF0)
                {
                    int fe  = codetri >> 4;
                    int fec = codetri & 15;

                    // The high nibble counts back from the newest edge: fe 0 picks the edge
                    // written last, and fe 15 the oldest of the 16.
                    int edgeIdx = (edgeFifoOff - 1 - fe) & 15;
                    uint a = edgeFifo0[edgeIdx];
                    uint b = edgeFifo1[edgeIdx];
                    uint c;
                    if (fec < fecMax)
                    {
                        // fec 0 takes a new vertex, which is next, and then next advances; any
                        // other value counts back through the vertex ring from the newest entry.
                        c = fec == 0 ? next : vertexFifo[(vertexFifoOff - 1 - fec) & 15];
                        int cf = fec == 0 ? 1 : 0;
                        next += (uint)cf;
                        vertexFifo[vertexFifoOff] = c;
                        // The ring write offset advances only for a new vertex, so a reused vertex
                        // written into the slot is overwritten by the next push.
                        vertexFifoOff = (vertexFifoOff + cf) & 15;
                    }
                    else if (fec < 15)
                    {
                        // fec - (fec ^ 3) is -1 for 13 and +1 for 14, so with last at 40 these
                        // give 39 and 41, and the result becomes the new last.
                        int value = (int)last + (fec - (fec ^ 3));
                        last = (uint)value;
                        c = (uint)value;
                        vertexFifo[vertexFifoOff] = c;
                        vertexFifoOff = (vertexFifoOff + 1) & 15;
                    }
                    else
                    {
                        // fec 15 reads an explicit index as a zigzag varint delta from last.
                        c = DecodeIndex(source, ref dataOff, ref last);
                        vertexFifo[vertexFifoOff] = c;
                        vertexFifoOff = (vertexFifoOff + 1) & 15;
                    }

                    // The triangle's two new edges are pushed, each stored with its endpoints
                    // reversed. A triangle that later reuses one walks the shared edge the
                    // opposite way.
                    edgeFifo0[edgeFifoOff] = c;
                    edgeFifo1[edgeFifoOff] = b;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;

                    edgeFifo0[edgeFifoOff] = a;
                    edgeFifo1[edgeFifoOff] = c;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;

                    destination[i] = a;
                    destination[i + 1] = b;
                    destination[i + 2] = c;
                }
                else if (codetri < 0xFE)
                {
                    // The low nibble picks one of the first 14 entries of the tail table; that
                    // entry's nibbles give feb and fec.
                    byte codeAux = source[codeAuxOff + (codetri & 15)];

                    int feb = codeAux >> 4;
                    int fec = codeAux & 15;

                    // The first vertex of these triangles is always new.
                    uint a = next++;

                    // This ring lookup has no extra minus one, so feb 1 picks the newest vertex; a
                    // zero nibble takes another new index.
                    uint b = feb == 0 ? next : vertexFifo[(vertexFifoOff - feb) & 15];
                    int fb = feb == 0 ? 1 : 0;
                    next += (uint)fb;

                    uint c = fec == 0 ? next : vertexFifo[(vertexFifoOff - fec) & 15];
                    int fc = fec == 0 ? 1 : 0;
                    next += (uint)fc;

                    destination[i] = a;
                    destination[i + 1] = b;
                    destination[i + 2] = c;

                    // All three vertices are pushed, but the offset advances after b and c only
                    // when they were new, as in the single-vertex case.
                    vertexFifo[vertexFifoOff] = a;
                    vertexFifoOff = (vertexFifoOff + 1) & 15;
                    vertexFifo[vertexFifoOff] = b;
                    vertexFifoOff = (vertexFifoOff + fb) & 15;
                    vertexFifo[vertexFifoOff] = c;
                    vertexFifoOff = (vertexFifoOff + fc) & 15;

                    // All three edges are pushed with their endpoints reversed, so any of them can
                    // be shared by a later triangle.
                    edgeFifo0[edgeFifoOff] = b;
                    edgeFifo1[edgeFifoOff] = a;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                    edgeFifo0[edgeFifoOff] = c;
                    edgeFifo1[edgeFifoOff] = b;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                    edgeFifo0[edgeFifoOff] = a;
                    edgeFifo1[edgeFifoOff] = c;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                }
                else
                {
                    // The auxiliary code byte is read from the variable data here, not from the
                    // tail table.
                    byte codeAux = source[dataOff++];

                    // 0xFE makes the first vertex new; 0xFF marks it as an explicitly coded index.
                    int fea = codetri == 0xFE ? 0 : 15;
                    int feb = codeAux >> 4;
                    int fec = codeAux & 15;

                    // A zero code byte restarts the new-index counter, so 0xFE followed by 0 emits
                    // 0, 1, 2.
                    if (codeAux == 0) next = 0;

                    uint a;
                    if (fea != 0) a = 0;
                    else          a = next++;

                    uint b;
                    // A nibble of 15 still performs a ring read here; the explicit decode below
                    // replaces that value.
                    if (feb != 0) b = vertexFifo[(vertexFifoOff - feb) & 15];
                    else          b = next++;

                    uint c;
                    if (fec != 0) c = vertexFifo[(vertexFifoOff - fec) & 15];
                    else          c = next++;

                    // Explicit indices are read in a, b, c order because they share the data
                    // offset and the running last value.
                    if (fea == 15) a = DecodeIndex(source, ref dataOff, ref last);
                    if (feb == 15) b = DecodeIndex(source, ref dataOff, ref last);
                    if (fec == 15) c = DecodeIndex(source, ref dataOff, ref last);

                    destination[i] = a;
                    destination[i + 1] = b;
                    destination[i + 2] = c;

                    vertexFifo[vertexFifoOff] = a;
                    vertexFifoOff = (vertexFifoOff + 1) & 15;
                    vertexFifo[vertexFifoOff] = b;
                    // The offset advances only for new and explicit vertices; a ring reuse is
                    // overwritten by the next push.
                    vertexFifoOff = (vertexFifoOff + ((feb == 0 || feb == 15) ? 1 : 0)) & 15;
                    vertexFifo[vertexFifoOff] = c;
                    vertexFifoOff = (vertexFifoOff + ((fec == 0 || fec == 15) ? 1 : 0)) & 15;

                    edgeFifo0[edgeFifoOff] = b;
                    edgeFifo1[edgeFifoOff] = a;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                    edgeFifo0[edgeFifoOff] = c;
                    edgeFifo1[edgeFifoOff] = b;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                    edgeFifo0[edgeFifoOff] = a;
                    edgeFifo1[edgeFifoOff] = c;
                    edgeFifoOff = (edgeFifoOff + 1) & 15;
                }
            }
            return 0;
        }

        // ── varint helpers ───────────────────────────────────────────────
        private static uint DecodeVByte(byte[] buffer, ref int offset)
        {
            // Little-endian base-128 varint: seven bits per byte, the high bit set while more
            // bytes follow, at most five bytes. The bytes 0x96 0x01 give 0x16 | 1 << 7 = 150.
            byte b0 = buffer[offset++];
            if (b0 < 0x80) return b0;

            uint r = (uint)(b0 & 0x7F);
            int shift = 7;
            for (int i = 0; i < 4; i++)
            {
                byte b = buffer[offset++];
                r |= ((uint)(b & 0x7F)) << shift;
                shift += 7;
                if (b < 0x80) break;
            }
            return r;
        }

        /// <summary>
        /// Decodes one zigzag varint as a signed delta and adds it to last with uint wraparound,
        /// updating last. With last at 100, a code of 4 gives 102 and a code of 3 gives 98.
        /// </summary>
        private static uint DecodeIndex(byte[] buffer, ref int dataOffset, ref uint last)
        {
            uint a = DecodeVByte(buffer, ref dataOffset);
            uint b = (a >> 1) ^ (uint)(-(int)(a & 1));
            last = last + b;
            return last;
        }


        // ── Filter post-processing ───────────────────────────────────────

        public static void DecodeFilterOct(byte[] data, int offset, int count, int stride)
        {
            // Each element is x, y in octahedral encoding, the third component holding 1.0 at the
            // element's own bit count, and a fourth component passed through. The negative
            // hemisphere is folded back and the vector renormalized to 127 or 32767.
            if (stride == 4)
            {
                for (int i = 0; i < count; i++)
                {
                    int p = offset + i * 4;
                    // The third byte is this element's scale for 1.0; x and y are divided by it to
                    // land in -1..1.
                    float one = (sbyte)data[p + 2];
                    float x = (sbyte)data[p + 0] / one;
                    float y = (sbyte)data[p + 1] / one;
                    float z = 1f - Math.Abs(x) - Math.Abs(y);
                    // t is negative only in the lower hemisphere, where |x| + |y| exceeds 1, and
                    // adding it toward zero folds x and y back. With bytes 95, 95 and scale 127, z
                    // is about -0.496 and the output is 52, 52, -103.
                    float t = Math.Min(z, 0f);
                    x += x >= 0 ? t : -t;
                    y += y >= 0 ? t : -t;
                    float len = (float)Math.Sqrt(x * x + y * y + z * z);

                    // Math.Round rounds halves to even by default.
                    data[p + 0] = (byte)(sbyte)Math.Round(x / len * 127f);
                    data[p + 1] = (byte)(sbyte)Math.Round(y / len * 127f);
                    data[p + 2] = (byte)(sbyte)Math.Round(z / len * 127f);
                }
            }
            else if (stride == 8)
            {
                // Strides other than 4 and 8 leave the data unchanged. This variant reads
                // little-endian shorts, takes the third as the scale and writes results scaled to
                // 32767.
                for (int i = 0; i < count; i++)
                {
                    int p = offset + i * 8;
                    // Words are assembled little-endian from the bytes, whatever the host byte
                    // order.
                    float one = (short)(data[p + 4] | data[p + 5] << 8);
                    float x = (short)(data[p + 0] | data[p + 1] << 8) / one;
                    float y = (short)(data[p + 2] | data[p + 3] << 8) / one;
                    float z = 1f - Math.Abs(x) - Math.Abs(y);
                    float t = Math.Min(z, 0f);
                    x += x >= 0 ? t : -t;
                    y += y >= 0 ? t : -t;
                    float len = (float)Math.Sqrt(x * x + y * y + z * z);

                    short sx = (short)Math.Round(x / len * 32767f);
                    short sy = (short)Math.Round(y / len * 32767f);
                    short sz = (short)Math.Round(z / len * 32767f);
                    data[p + 0] = (byte)(sx & 0xFF); data[p + 1] = (byte)(sx >> 8);
                    data[p + 2] = (byte)(sy & 0xFF); data[p + 3] = (byte)(sy >> 8);
                    data[p + 4] = (byte)(sz & 0xFF); data[p + 5] = (byte)(sz >> 8);
                }
            }
        }

        /// <summary>
        /// Replaces every whole 32-bit word of each element with a float. The top byte of the word
        /// is a signed exponent and the low 24 bits are a signed mantissa.
        /// </summary>
        public static void DecodeFilterExp(byte[] data, int offset, int count, int stride)
        {
            // A stride of 12 gives three words per element; bytes past the last whole word are
            // left as they are.
            int mantissaCount = stride / 4;
            for (int i = 0; i < count; i++)
            {
                int p = offset + i * stride;
                for (int j = 0; j < mantissaCount; j++)
                {
                    int e = p + j * 4;
                    // The word is read and the float written back with BitConverter, so both use
                    // host byte order.
                    int word = BitConverter.ToInt32(data, e);
                    int exp   = word >> 24;
                    // Shifting left and then arithmetically right sign-extends bit 23, so a low
                    // part of 0xFFFFFF becomes -1.
                    int mant  = word <<  8 >> 8;

                    // The exponent is signed: a word with exponent 1 and mantissa 3 decodes to
                    // 2^1 * 3 = 6, one with exponent -1 and mantissa 3 to 1.5.
                    float r = (exp == 0 && mant == 0) ? 0f : (float)Math.Pow(2.0, exp) * mant;
                    byte[] fb = BitConverter.GetBytes(r);
                    data[e + 0] = fb[0]; data[e + 1] = fb[1];
                    data[e + 2] = fb[2]; data[e + 3] = fb[3];
                }
            }
        }

        /// <summary>
        /// Rebuilds unit quaternions from four little-endian 16-bit words and writes them back as
        /// shorts scaled by 32767.
        /// </summary>
        public static void DecodeFilterQuat(byte[] data, int offset, int count, int stride)
        {
            // Only 8-byte elements are handled; any other stride leaves the data unchanged.
            if (stride != 8) return;
            for (int i = 0; i < count; i++)
            {
                int p = offset + i * 8;
                short xx = (short)(data[p + 0] | data[p + 1] << 8);
                short yy = (short)(data[p + 2] | data[p + 3] << 8);
                short zz = (short)(data[p + 4] | data[p + 5] << 8);
                short ww = (short)(data[p + 6] | data[p + 7] << 8);
                // The fourth word holds 1.0 at the element's bit count, its low 2 bits replaced by
                // the index of the omitted largest component; the three stored components are
                // scaled by sqrt(2).
                float one = ww | 3;
                // A ww of 32766 (0x7FFE) gives a scale of 32767 and a selector of 2.
                int maxComp = ww & 3;

                float x = xx / one * 0.70710678f;
                float y = yy / one * 0.70710678f;
                float z = zz / one * 0.70710678f;
                float s2 = x * x + y * y + z * z;
                // The clamp keeps rounding error from passing a negative value to Sqrt, which
                // would give NaN.
                float w  = (float)Math.Sqrt(Math.Max(1f - s2, 0f));

                float qx, qy, qz, qw;
                // The selector rotates the components cyclically: the reconstructed one goes to
                // its slot and x, y, z to the slots after it.
                switch (maxComp)
                {
                    case 0: qx = w; qy = x; qz = y; qw = z; break;
                    case 1: qx = z; qy = w; qz = x; qw = y; break;
                    case 2: qx = y; qy = z; qz = w; qw = x; break;
                    default: qx = x; qy = y; qz = z; qw = w; break;
                }

                // The cast truncates toward zero rather than rounding: 0.99999 * 32767 = 32766.67
                // stores 32766.
                short qx16 = (short)(qx * 32767f);
                short qy16 = (short)(qy * 32767f);
                short qz16 = (short)(qz * 32767f);
                short qw16 = (short)(qw * 32767f);

                data[p + 0] = (byte)(qx16 & 0xFF); data[p + 1] = (byte)(qx16 >> 8);
                data[p + 2] = (byte)(qy16 & 0xFF); data[p + 3] = (byte)(qy16 >> 8);
                data[p + 4] = (byte)(qz16 & 0xFF); data[p + 5] = (byte)(qz16 >> 8);
                data[p + 6] = (byte)(qw16 & 0xFF); data[p + 7] = (byte)(qw16 >> 8);
            }
        }

        // Bit-to-mode lookup for byte grouping
        private static readonly int[] kBitsV0 = new int[] { 0, 2, 4, 8 };
    }
}
