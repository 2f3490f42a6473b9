using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security;
using System.Reflection;
using Microsoft.VisualC;
using System.Runtime.InteropServices;

[
assembly: AssemblyTitle("BackupPlugin Help"),
AssemblyDescription(""),
AssemblyConfiguration(""),
AssemblyCompany(""),
AssemblyProduct(""),
AssemblyCopyright(""),
AssemblyTrademark(""),
AssemblyCulture(""),
AssemblyVersion("1.0.0.0")
]

internal partial class Module
{
    //function     : free
    //arguments    : void *p0
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurityAttribute()]
    [DllImport("msvcrt")]
    public static extern unsafe void free (void *p0);

    //function     : malloc
    //arguments    : unsigned p0
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurityAttribute()]
    [DllImport("msvcrt")]
    public static extern unsafe void *malloc (uint p0);

    //function     : realloc
    //arguments    : void *p0, unsigned p1
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurityAttribute()]
    [DllImport("msvcrt")]
    public static extern unsafe void *realloc (void *p0, uint p1);

    //function     : LZRW_Decompression
    //arguments    : unsigned char *Source, unsigned char *Dest
    //arguments    : unsigned short SourceSize, unsigned short MaxTargetSize
    //returns      : unsigned short
    public static unsafe ushort LZRW_Decompression (Byte *Source, Byte *Dest, ushort SourceSize, ushort MaxTargetSize)
    {
        // srcPos starts past the one flag byte and the two bytes of the first control word.
        ushort srcPos = 3;
        ushort destPos = 0;
        if (SourceSize == 0)
            return 0;
        // Bytes 1 and 2 hold the first 16 control bits, high byte first, so token data starts at
        // offset 3. A source shorter than 3 bytes gets zero control bits.
        ushort controlBits = SourceSize >= 3 ? (ushort)(Source[1] * 256 + Source[2]) : (ushort)0;
        ushort runLength;
        ushort k;
        ushort copyLength;
        ushort offset;
        Byte bitsLeft = 16;
        if (*Source == 128)
        {
            destPos = 1;
            if (destPos < SourceSize)
                while (destPos < MaxTargetSize)
                {
                    Dest[destPos - 1] = Source[destPos];
                    destPos++;
                    if (destPos >= SourceSize)
                        break;
                }
            // This returns SourceSize - 1 even when MaxTargetSize cut the copy short, so it can be
            // more than the number of bytes written.
            return (ushort)(SourceSize - 1);
        }
        else
        if (3 < SourceSize)
            while (destPos < MaxTargetSize)
            {
                if (bitsLeft == 0)
                {
                    if (srcPos + 1 >= SourceSize)
                        break;
                    // A new control word is read high byte first. Bits are taken from the top, one
                    // per token.
                    controlBits = (ushort)(Source[srcPos] << 8);
                    srcPos++;
                    controlBits = (ushort)(Source[srcPos] + controlBits);
                    srcPos++;
                    bitsLeft = 16;
                }
                // A set top bit marks a back-reference or a run; a clear bit marks one literal
                // byte.
                if ((controlBits & 32768) != 0)
                {
                    if (srcPos + 1 >= SourceSize)
                        break;
                    // The 12-bit offset is the first byte shifted left by 4 plus the high nibble
                    // of the next byte. For example, 0x01 0x23 gives offset 0x012 = 18 and low
                    // nibble 3.
                    offset = (ushort)(Source[srcPos] << 4);
                    srcPos++;
                    Byte nextByte = Source[srcPos];
                    offset += (ushort)(nextByte >> 4);
                    if (offset != 0)
                    {
                        // An offset that reaches back before the start of the output ends
                        // decoding.
                        if (offset > destPos)
                            break;
                        // The low nibble plus 3 gives a copy length of 3 to 18 bytes.
                        copyLength = (ushort)((nextByte & 15) + 3);
                        srcPos++;
                        k = 0;
                        if (k < copyLength)
                            do
                            {
                                // The bytes are copied one at a time so that an offset smaller
                                // than the length repeats bytes just written, as a run does.
                                int target = destPos + k;
                                if (target >= MaxTargetSize)
                                    break;
                                Dest[target] = Dest[destPos + (k - offset)];
                                k++;
                            }
                            while (k < copyLength);
                        // destPos moves on by the full copyLength, but no further than
                        // MaxTargetSize when that stopped the copy early.
                        destPos = (ushort)Math.Min(copyLength + destPos, MaxTargetSize);
                    }
                    else
                    {
                        // A run needs two more bytes after the current one, the length byte and
                        // the value byte.
                        if (srcPos + 2 >= SourceSize)
                            break;
                        // Offset 0 marks a run. Its length is the low nibble as the high byte plus
                        // the next byte plus 16, so 16 to 4111 bytes. The byte after that is the
                        // one repeated.
                        runLength = (ushort)(nextByte << 8);
                        srcPos++;
                        runLength = (ushort)(runLength + Source[srcPos] + 16);
                        srcPos++;
                        k = 0;
                        if (k < runLength)
                            do
                            {
                                int target = destPos + k;
                                if (target >= MaxTargetSize)
                                    break;
                                Dest[target] = Source[srcPos];
                                k++;
                            }
                            while (k < runLength);
                        // This skips the repeated value byte, which the loop above only read.
                        srcPos++;
                        destPos = (ushort)Math.Min(runLength + destPos, MaxTargetSize);
                    }
                }
                else
                {
                    if (srcPos >= SourceSize)
                        break;
                    Dest[destPos] = Source[srcPos];
                    destPos++;
                    srcPos++;
                }
                controlBits <<= 1;
                // Each control word covers 16 tokens.
                bitsLeft--;
                // Decoding also stops when the input is used up at a token boundary, even if
                // control bits remain.
                if (srcPos >= SourceSize)
                    break;
            }
        // The result is the number of bytes decoded, up to MaxTargetSize.
        return destPos;
    }

    //function     : LZRW_Compression
    //arguments    : unsigned char *Source, unsigned char *Dest
    //arguments    : unsigned short SourceSize
    //returns      : unsigned short
    public static unsafe ushort LZRW_Compression (Byte *Source, Byte *Dest, ushort SourceSize)
    {
        // Writes what LZRW_Decompression reads: flag 0, then groups of a control word (high byte
        // first, one bit per token, top bit first) and up to 16 tokens. Dest holds SourceSize + 1
        // bytes, enough for a stored copy behind flag 128 when packing doesn't make it smaller.
        int *lastSeen = (int *)malloc (4096 * 4);
        for (int h = 0; h < 4096; h++)
            lastSeen[h] = -1;
        int srcPos = 0;
        int destPos = 3;
        int controlPos = 1;
        uint controlBits = 0;
        int bitsUsed = 0;
        bool stored = SourceSize == 0;
        while (!stored && srcPos < SourceSize)
        {
            // A token takes at most 4 bytes and a new control word 2; past SourceSize - 1 the
            // result could not be smaller than the input.
            if (destPos + 6 >= (int)SourceSize)
            {
                stored = true;
                break;
            }
            if (bitsUsed == 16)
            {
                Dest[controlPos] = (Byte)(controlBits >> 8);
                Dest[controlPos + 1] = (Byte)controlBits;
                controlPos = destPos;
                destPos += 2;
                controlBits = 0;
                bitsUsed = 0;
            }
            Byte current = Source[srcPos];
            int runLength = 1;
            while (srcPos + runLength < SourceSize && runLength < 4111 && Source[srcPos + runLength] == current)
                runLength++;
            int matchLength = 0;
            int offset = 0;
            if (runLength < 16 && srcPos + 3 <= SourceSize)
            {
                // The last place where the same three bytes began, found by their hash.
                int hash = ((current << 8) ^ (Source[srcPos + 1] << 4) ^ Source[srcPos + 2]) & 4095;
                int candidate = lastSeen[hash];
                lastSeen[hash] = srcPos;
                offset = srcPos - candidate;
                if (candidate >= 0 && offset <= 4095)
                    while (matchLength < 18 && srcPos + matchLength < SourceSize && Source[candidate + matchLength] == Source[srcPos + matchLength])
                        matchLength++;
            }
            if (runLength >= 16)
            {
                // Offset 0 marks a run: the length less 16 in 12 bits, then the byte.
                controlBits |= (uint)(32768 >> bitsUsed);
                Dest[destPos] = 0;
                Dest[destPos + 1] = (Byte)((runLength - 16) >> 8);
                Dest[destPos + 2] = (Byte)(runLength - 16);
                Dest[destPos + 3] = current;
                destPos += 4;
                srcPos += runLength;
            }
            else if (matchLength >= 3)
            {
                // A 12-bit offset and the length less 3 in the low nibble.
                controlBits |= (uint)(32768 >> bitsUsed);
                Dest[destPos] = (Byte)(offset >> 4);
                Dest[destPos + 1] = (Byte)(((offset & 15) << 4) | (matchLength - 3));
                destPos += 2;
                srcPos += matchLength;
            }
            else
            {
                Dest[destPos] = current;
                destPos++;
                srcPos++;
            }
            bitsUsed++;
        }
        free ((void *)lastSeen);
        if (stored || destPos >= (int)SourceSize)
        {
            *Dest = 128;
            for (int i = 0; i < SourceSize; i++)
                Dest[i + 1] = Source[i];
            return (ushort)(SourceSize + 1);
        }
        *Dest = 0;
        Dest[controlPos] = (Byte)(controlBits >> 8);
        Dest[controlPos + 1] = (Byte)controlBits;
        return (ushort)destPos;
    }

    internal static int s_bitbuffer = 0;

    internal static int s_outsize = 0;

    internal static uint s_inpos = 0;

    internal static int s_puteof = 0;

    internal static int s_getcount = 0;

    internal static int s_getstep = 0;

    internal static int s_putcount = 0;

    internal static int s_putbytes = 0;

    internal static int s_putstep = 0;

    internal static unsafe byte *s_inbuf = (byte *)0;

    internal static unsafe byte *s_outbuf = (byte *)0;

    internal static uint s_insize = 0;

    internal static int s_last_returned_bit = 0;

    internal static int s_last_returned_byte = 0;

    internal static int s_bit_index_lrb = 0;

    //function     : get_bit
    //returns      : int
    public static unsafe int get_bit ()
    {
        // Reads the input one bit at a time, most significant bit first. The index counts down,
        // and 0 means a new byte is needed. A new byte sets it to 7, and this bit consumes it.
        int bitIndex = s_bit_index_lrb;
        s_bit_index_lrb = bitIndex - 1;
        if (bitIndex == 0)
        {
            if (s_inpos >= s_insize)
            {
                // At the end of input s_puteof is set and a 0 bit is returned. The index has still
                // been decremented, so it goes negative and later calls return bits shifted out of
                // the old byte without reading more.
                s_puteof = 1;
                return (int)0;
            }
            s_last_returned_byte = s_inbuf[s_inpos];
            s_inpos = s_inpos + 1;
            s_getcount = s_getcount + 1;
            s_bit_index_lrb = 7;
        }
        // Only the low 8 bits of s_last_returned_byte count. Doubling moves the next bit into bit
        // 7.
        Byte bit = (Byte)((Byte)s_last_returned_byte >> 7);
        bit = (Byte)(bit & 1);
        s_last_returned_byte *= 2;
        return (int)bit;
    }

    //function     : get_bits
    //arguments    : unsigned short bits
    //returns      : unsigned short
    public static unsafe ushort get_bits (ushort bits)
    {
        // Reads bits of data, least significant first: the first bit read goes into bit 0. When
        // input is exhausted, the bits that are missing stay 0.
        uint remaining = bits;
        ushort mask = 1;
        ushort value = 0;
        if (0 < bits)
            do
            {
                int bitIndex = s_bit_index_lrb;
                s_bit_index_lrb = bitIndex - 1;
                bool haveByte = true;
                if (bitIndex == 0)
                {
                    if (s_inpos >= s_insize)
                    {
                        s_puteof = 1;
                        haveByte = false;
                    }
                    else
                    {
                        s_last_returned_byte = s_inbuf[s_inpos];
                        s_inpos = s_inpos + 1;
                        s_getcount = s_getcount + 1;
                        s_bit_index_lrb = 7;
                    }
                }
                if (haveByte)
                {
                    Byte bit = (Byte)((Byte)s_last_returned_byte >> 7);
                    bit = (Byte)(bit & 1);
                    s_last_returned_byte *= 2;
                    if (bit != 0)
                        value = (ushort)(value | mask);
                }
                mask = (ushort)(mask << 1);
                remaining = remaining - 1;
            }
            while (remaining > 0u);
        return value;
    }

    // SixPack (adaptive Huffman coding of literals and sliding-window copies): 256 literal
    // codes, the end code, then 62 copy lengths (3 to 64) in each of six distance ranges whose
    // distance follows the code in 4, 6, 8, 10, 12 or 14 bits.
    internal const int SIX_TERMINATE = 256;
    internal const int SIX_FIRSTCODE = 257;
    internal const int SIX_MINCOPY = 3;
    internal const int SIX_CODESPERRANGE = 62;
    internal const int SIX_MAXCHAR = SIX_FIRSTCODE + 6 * SIX_CODESPERRANGE - 1;
    internal const int SIX_SUCCMAX = SIX_MAXCHAR + 1;
    internal const int SIX_TWICEMAX = 2 * SIX_MAXCHAR + 1;
    internal const int SIX_ROOT = 1;
    internal const int SIX_MAXFREQ = 2000;

    internal static int[] s_copybits = new int[] { 4, 6, 8, 10, 12, 14 };

    internal static int[] s_left = new int[SIX_MAXCHAR + 1];

    internal static int[] s_right = new int[SIX_MAXCHAR + 1];

    internal static int[] s_up = new int[SIX_TWICEMAX + 1];

    internal static int[] s_freq = new int[SIX_TWICEMAX + 1];

    //function     : six_initialize
    public static void six_initialize ()
    {
        // Every node starts with frequency 1; node n has the children 2n and 2n + 1, and the
        // leaves SIX_SUCCMAX + code hold the codes.
        for (int i = 2; i <= SIX_TWICEMAX; i++)
        {
            s_up[i] = i / 2;
            s_freq[i] = 1;
        }
        for (int i = 1; i <= SIX_MAXCHAR; i++)
        {
            s_left[i] = 2 * i;
            s_right[i] = 2 * i + 1;
        }
    }

    //function     : six_update_freq
    //arguments    : int a, int b
    public static void six_update_freq (int a, int b)
    {
        // Adds the sibling frequencies up to the root; when the root reaches the limit, every
        // frequency is halved.
        do
        {
            s_freq[s_up[a]] = s_freq[a] + s_freq[b];
            a = s_up[a];
            if (a != SIX_ROOT)
                b = s_left[s_up[a]] == a ? s_right[s_up[a]] : s_left[s_up[a]];
        }
        while (a != SIX_ROOT);
        if (s_freq[SIX_ROOT] == SIX_MAXFREQ)
            for (a = 1; a <= SIX_TWICEMAX; a++)
                s_freq[a] >>= 1;
    }

    //function     : six_update_model
    //arguments    : int code
    public static void six_update_model (int code)
    {
        // Counts the code, then walks up: a node that became more frequent than its parent's
        // sibling swaps places with it.
        int a = code + SIX_SUCCMAX;
        int b, c, ua, uua;
        s_freq[a]++;
        if (s_up[a] == SIX_ROOT)
            return;
        ua = s_up[a];
        six_update_freq (a, s_left[ua] == a ? s_right[ua] : s_left[ua]);
        do
        {
            uua = s_up[ua];
            b = s_left[uua] == ua ? s_right[uua] : s_left[uua];
            if (s_freq[a] > s_freq[b])
            {
                if (s_left[uua] == ua)
                    s_right[uua] = a;
                else
                    s_left[uua] = a;
                if (s_left[ua] == a)
                {
                    s_left[ua] = b;
                    c = s_right[ua];
                }
                else
                {
                    s_right[ua] = b;
                    c = s_left[ua];
                }
                s_up[b] = ua;
                s_up[a] = uua;
                six_update_freq (b, c);
                a = b;
            }
            a = s_up[a];
            ua = s_up[a];
        }
        while (ua != SIX_ROOT);
    }

    //function     : six_uncompress
    //returns      : int
    public static int six_uncompress ()
    {
        // Follows the tree from the root, one input bit per branch, to a leaf.
        int a = SIX_ROOT;
        do
        {
            a = get_bit () != 0 ? s_right[a] : s_left[a];
        }
        while (a <= SIX_MAXCHAR && s_puteof == 0);
        if (a <= SIX_MAXCHAR)
            return SIX_TERMINATE;
        six_update_model (a - SIX_SUCCMAX);
        return a - SIX_SUCCMAX;
    }

    //function     : put_bit
    //arguments    : int obit
    //returns      : int
    public static unsafe int put_bit (int obit)
    {
        // Bits go into an accumulator, oldest bit most significant. After 8 bits the low byte is
        // stored and the higher bits drop out in the sbyte cast.
        s_bitbuffer = s_bitbuffer * 2;
        if (obit != 0)
            s_bitbuffer = s_bitbuffer | 1;
        s_putstep = s_putstep + 1;
        if (s_putstep == 8)
        {
            // The output grows 100 bytes at a time. realloc returning null loses the old pointer,
            // and the call returns -1.
            if (s_putcount >= s_outsize)
            {
                s_outsize = s_outsize + 100;
                s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_outsize);
                if ((void *)s_outbuf == null)
                {
                    return -1;
                }
            }
            s_outbuf[s_putcount] = unchecked ((byte)s_bitbuffer);
            s_putcount = s_putcount + 1;
            s_putstep = 0;
            s_putbytes = s_putbytes + 1;
        }
        return 0;
    }

    //function     : put_bits
    //arguments    : int code, int bits
    //returns      : int
    public static unsafe int put_bits (int code, int bits)
    {
        // Writes the low bits of code, least significant first, into the same accumulator as
        // put_bit.
        int count = 0;
        while (count < bits)
        {
            s_bitbuffer = s_bitbuffer * 2;
            if ((code & 1) != 0)
                s_bitbuffer = s_bitbuffer | 1;
            s_putstep = s_putstep + 1;
            if (s_putstep == 8)
            {
                if (s_putcount >= s_outsize)
                {
                    s_outsize = s_outsize + 100;
                    s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_outsize);
                    if ((void *)s_outbuf == null)
                    {
                        return -1;
                    }
                }
                s_outbuf[s_putcount] = unchecked ((byte)s_bitbuffer);
                s_putcount = s_putcount + 1;
                s_putstep = 0;
                s_putbytes = s_putbytes + 1;
            }
            code = code >> 1;
            count = count + 1;
        }
        return 0;
    }

    //function     : flush_bits
    //returns      : int
    public static unsafe int flush_bits ()
    {
        // Flushes a part-filled byte by shifting the pending bits to the top, with the low bits
        // zero. For example, 3 pending bits are shifted left by 5.
        if (s_putstep > 0)
        {
            if (s_putcount >= s_outsize)
            {
                s_outsize = s_outsize + 100;
                s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_outsize);
                if ((void *)s_outbuf == null)
                {
                    return -1;
                }
            }
            s_outbuf[s_putcount] = unchecked ((byte)(s_bitbuffer << 8 - s_putstep));
            s_putcount = s_putcount + 1;
            s_putbytes = s_putbytes + 1;
        }
        return 0;
    }
}

namespace Torvavel.Welding.Xplorer.Backup
{
    //class        : Pack
    public class Pack
    {

        //function     : PackLZRW
        //arguments    : Byte[] Source
        //returns      : Byte[]
        public static unsafe Byte[] PackLZRW (Byte[] Source)
        {
            // Blocks are limited to what a ushort length can hold.
            if (Source.Length > 65535)
            {
                return null;
            }
            Byte *source = (Byte *)Module.malloc ((uint)Source.Length);
            for (int i = 0; i < Source.Length; i++)
                source[i] = Source[i];
            // The output buffer has one byte more than the input: input that doesn't pack smaller
            // is stored behind the one flag byte.
            Byte *dest = (Byte *)Module.malloc ((uint)Source.Length + 1);
            ushort length = Module.LZRW_Compression (source, dest, (ushort)Source.Length);
            Module.free ((void *)source);
            if (dest == null)
            {
                return null;
            }
            Byte[] result = new Byte[length];
            for (int i = 0; i < length; i++)
                result[i] = dest[i];
            Module.free ((void *)dest);
            // 65535 bytes that don't pack would need 65536, which the ushort length can't hold.
            return length == 0 ? null : result;
        }

        //function     : UnpackLZRW
        //arguments    : Byte[] Source
        //returns      : Byte[]
        public static unsafe Byte[] UnpackLZRW (Byte[] Source)
        {
            if (Source.Length > 65535)
            {
                return null;
            }
            Byte *source = (Byte *)Module.malloc ((uint)Source.Length);
            for (int i = 0; i < Source.Length; i++)
                source[i] = Source[i];
            // The decode buffer is always the 65535-byte maximum, whatever the packed size.
            Byte *dest = (Byte *)Module.malloc (65535);
            ushort length = Module.LZRW_Decompression (source, dest, (ushort)Source.Length, (ushort)65535);
            Module.free ((void *)source);
            if (dest == null)
            {
                return null;
            }
            Byte[] result = new Byte[length];
            for (int i = 0; i < length; i++)
                result[i] = dest[i];
            Module.free ((void *)dest);
            return result;
        }

        //function     : UnpackSIX
        //arguments    : Byte[] Source
        //returns      : Byte[]
        public static unsafe Byte[] UnpackSIX (Byte[] Source)
        {
            // Reads SixPack codes until the end code, or until the input runs out.
            System.IO.MemoryStream result = new System.IO.MemoryStream ();
            Byte *source = (Byte *)Module.malloc ((uint)Source.Length + 1);
            for (int i = 0; i < Source.Length; i++)
                source[i] = Source[i];
            Module.s_inbuf = source;
            Module.s_insize = (uint)Source.Length;
            Module.s_inpos = 0;
            Module.s_puteof = 0;
            Module.s_bit_index_lrb = 0;
            Module.s_last_returned_byte = 0;
            Module.six_initialize ();
            int copyMin = 0;
            int[] copyMins = new int[6];
            for (int i = 0; i < 6; i++)
            {
                copyMins[i] = copyMin;
                copyMin += 1 << Module.s_copybits[i];
            }
            int code = Module.six_uncompress ();
            while (code != Module.SIX_TERMINATE)
            {
                if (code < 256)
                {
                    result.WriteByte ((Byte)code);
                }
                else
                {
                    // The copy's range and length come from the code; the distance counts back
                    // from the end of the copy.
                    int index = (code - Module.SIX_FIRSTCODE) / Module.SIX_CODESPERRANGE;
                    int length = code - Module.SIX_FIRSTCODE + Module.SIX_MINCOPY - index * Module.SIX_CODESPERRANGE;
                    int distance = Module.get_bits ((ushort)Module.s_copybits[index]) + length + copyMins[index];
                    long from = result.Length - distance;
                    if (from < 0 || Module.s_puteof != 0)
                        break;
                    for (int i = 0; i < length; i++)
                        result.WriteByte (result.GetBuffer ()[from + i]);
                }
                code = Module.six_uncompress ();
            }
            Module.free ((void *)source);
            Module.s_inbuf = (byte *)0;
            return result.ToArray ();
        }

    //function     : Pack
    //arguments    :
        public Pack ()
        {
        }
    }
}
