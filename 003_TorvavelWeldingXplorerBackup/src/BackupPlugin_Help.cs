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
    public static extern unsafe void free (void *p0);

    //function     : malloc
    //arguments    : unsigned p0
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void *malloc (uint p0);

    //function     : realloc
    //arguments    : void *p0, unsigned p1
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurityAttribute()]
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
        ushort controlBits = (uint)SourceSize >= 3u ? unchecked ((ushort)(*((Byte *)((long)Source + 1)) * 256 + *((Byte *)((long)Source + 2)))) : (ushort)0;
        ushort runLength;
        ushort k;
        ushort copyLength;
        ushort offset;
        Byte bitsLeft = 16;
        if (*((Byte *)((long)Source)) == 128)
        {
            destPos = 1;
            if ((uint)destPos < (uint)SourceSize)
                while ((uint)destPos < (uint)MaxTargetSize)
                {
                    *((Byte *)((long)Dest + destPos - 1)) = *((Byte *)((long)destPos + (long)Source));
                    destPos++;
                    if ((uint)destPos >= (uint)SourceSize)
                        break;
                }
            // This returns SourceSize - 1 even when MaxTargetSize cut the copy short, so it can be
            // more than the number of bytes written.
            return (ushort)((uint)SourceSize - 1);
        }
        else
        if ((uint)3 < (uint)SourceSize)
            while ((uint)destPos < (uint)MaxTargetSize)
            {
                if (bitsLeft == 0)
                {
                    if ((uint)srcPos + 1u >= (uint)SourceSize)
                        break;
                    // A new control word is read high byte first. Bits are taken from the top, one
                    // per token.
                    controlBits = (ushort)((uint)*((Byte *)((long)srcPos + (long)Source)) << 8);
                    srcPos++;
                    controlBits = (ushort)((uint)*((Byte *)((long)srcPos + (long)Source)) + (uint)controlBits);
                    srcPos++;
                    bitsLeft = 16;
                }
                // A set top bit marks a back-reference or a run; a clear bit marks one literal
                // byte.
                if ((ushort)((uint)controlBits & 32768) != 0)
                {
                    if ((uint)srcPos + 1u >= (uint)SourceSize)
                        break;
                    // The 12-bit offset is the first byte shifted left by 4 plus the high nibble
                    // of the next byte. For example, 0x01 0x23 gives offset 0x012 = 18 and low
                    // nibble 3.
                    offset = (ushort)((uint)*((Byte *)((long)srcPos + (long)Source)) << 4);
                    srcPos++;
                    Byte nextByte = *((Byte *)((long)srcPos + (long)Source));
                    offset += (ushort)((uint)nextByte >> 4);
                    if ((uint)offset != 0)
                    {
                        // An offset that reaches back before the start of the output ends
                        // decoding.
                        if ((uint)offset > (uint)destPos)
                            break;
                        // The low nibble plus 3 gives a copy length of 3 to 18 bytes.
                        copyLength = (ushort)((uint)((Byte)((uint)nextByte & 15)) + 3);
                        srcPos++;
                        k = 0;
                        if ((uint)k < (uint)copyLength)
                            do
                            {
                                // The bytes are copied one at a time so that an offset smaller
                                // than the length repeats bytes just written, as a run does.
                                int target = destPos + k;
                                if (target >= MaxTargetSize)
                                    break;
                                *((Byte *)((long)target + (long)Dest)) = *((Byte *)((long)Dest + destPos + (k - offset)));
                                k = unchecked ((ushort)((uint)k + 1u));
                            }
                            while ((uint)k < (uint)copyLength);
                        // destPos moves on by the full copyLength even when MaxTargetSize stopped
                        // the copy early.
                        destPos = (ushort)((uint)copyLength + (uint)destPos);
                    }
                    else
                    {
                        // A run needs two more bytes after the current one, the length byte and
                        // the value byte.
                        if ((uint)srcPos + 2u >= (uint)SourceSize)
                            break;
                        // Offset 0 marks a run. Its length is the low nibble as the high byte plus
                        // the next byte plus 16, so 16 to 4111 bytes. The byte after that is the
                        // one repeated.
                        runLength = (ushort)((uint)nextByte << 8);
                        srcPos++;
                        runLength = (ushort)((uint)runLength + (uint)*((Byte *)((long)srcPos + (long)Source)) + 16);
                        srcPos++;
                        k = 0;
                        if ((uint)k < (uint)runLength)
                            do
                            {
                                int target = destPos + k;
                                if (target >= MaxTargetSize)
                                    break;
                                *((Byte *)((long)target + (long)Dest)) = *((Byte *)((long)srcPos + (long)Source));
                                k = unchecked ((ushort)((uint)k + 1u));
                            }
                            while ((uint)k < (uint)runLength);
                        // This skips the repeated value byte, which the loop above only read.
                        srcPos++;
                        destPos = (ushort)((uint)runLength + (uint)destPos);
                    }
                }
                else
                {
                    if ((uint)srcPos >= (uint)SourceSize)
                        break;
                    *((Byte *)((long)destPos + (long)Dest)) = *((Byte *)((long)srcPos + (long)Source));
                    destPos++;
                    srcPos++;
                }
                controlBits <<= 1;
                // Adding 255 to a Byte wraps round, so this takes one off bitsLeft. Each control
                // word covers 16 tokens.
                bitsLeft += 255;
                // Decoding also stops when the input is used up at a token boundary, even if
                // control bits remain.
                if ((uint)srcPos >= (uint)SourceSize)
                    break;
            };
        // The result is the number of bytes decoded, up to MaxTargetSize.
        return destPos;
    }

    internal static int s_OutputFromInputWc274 = 0;

    internal static int s_InputFromBufWc274 = 0;

    internal static uint s_inpos = 0;

    internal static int s_puteof = 0;

    internal static int s_getcount_Wc274 = 0;

    internal static int s_getstep = 0;

    internal static int s_putcount_Wc274 = 0;

    internal static int s_putbytes = 0;

    internal static int s_putstep = 0;

    internal static unsafe byte *s_inbuf = (byte *)0;

    internal static unsafe byte *s_outbuf = (byte *)0;

    internal static uint s_insize = 0;

    internal static int s_last_returned_bit = 0;

    internal static int s_last_returned_byte = 0;

    internal static int s_bit_index_lrb = 0;

    //function     : br
    //returns      : int
    public static unsafe int br ()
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
            s_last_returned_byte = *((Byte *)((long)s_inbuf + (long)s_inpos));
            s_inpos = s_inpos + 1;
            s_getcount_Wc274 = s_getcount_Wc274 + 1;
            s_bit_index_lrb = 7;
        }
        // Only the low 8 bits of s_last_returned_byte count. Doubling moves the next bit into bit
        // 7.
        Byte bit = unchecked ((byte)(((uint)((Byte)s_last_returned_byte)) >> 7));
        bit = unchecked ((byte)(bit & 1));
        s_last_returned_byte *= 2;
        return (int)bit;
    }

    //function     : bs
    //arguments    : unsigned short bits
    //returns      : unsigned short
    public static unsafe ushort bs (ushort bits)
    {
        // Reads bits of data, least significant first: the first bit read goes into bit 0. When
        // input is exhausted, the bits that are missing stay 0.
        uint remaining = bits;
        ushort mask = 1;
        ushort value = 0;
        if (0u < (uint)bits)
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
                        s_last_returned_byte = *((Byte *)((long)s_inbuf + (long)s_inpos));
                        s_inpos = s_inpos + 1;
                        s_getcount_Wc274 = s_getcount_Wc274 + 1;
                        s_bit_index_lrb = 7;
                    }
                }
                if (haveByte)
                {
                    Byte bit = unchecked ((byte)(((uint)((Byte)s_last_returned_byte)) >> 7));
                    bit = unchecked ((byte)(bit & 1));
                    s_last_returned_byte *= 2;
                    if ((uint)bit != 0)
                        value = (ushort)((uint)value | (uint)mask);
                }
                mask = unchecked ((ushort)(mask << 1));
                remaining = unchecked ((uint)(remaining - 1));
            }
            while (remaining > 0u);
        return value;
    }

    //function     : bw
    //arguments    : int obit
    //returns      : int
    public static unsafe int bw (int obit)
    {
        // Bits go into an accumulator, oldest bit most significant. After 8 bits the low byte is
        // stored and the higher bits drop out in the sbyte cast.
        s_OutputFromInputWc274 = s_OutputFromInputWc274 * 2;
        if (obit != 0)
            s_OutputFromInputWc274 = s_OutputFromInputWc274 | 1;
        s_putstep = s_putstep + 1;
        if (s_putstep == 8)
        {
            // The output grows 100 bytes at a time. realloc returning null loses the old pointer,
            // and the call returns -1.
            if (s_putcount_Wc274 >= s_InputFromBufWc274)
            {
                s_InputFromBufWc274 = s_InputFromBufWc274 + 100;
                s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_InputFromBufWc274);
                if ((void *)s_outbuf == null)
                {
                    return -1;
                }
            }
            *((sbyte *)((long)s_outbuf + s_putcount_Wc274)) = unchecked ((sbyte)s_OutputFromInputWc274);
            s_putcount_Wc274 = s_putcount_Wc274 + 1;
            s_putstep = 0;
            s_putbytes = s_putbytes + 1;
        }
        return 0;
    }

    //function     : bx
    //arguments    : int code, int bits
    //returns      : int
    public static unsafe int bx (int code, int bits)
    {
        // Writes the low bits of code, least significant first, into the same accumulator as bw.
        int count = 0;
        while (count < bits)
        {
            s_OutputFromInputWc274 = s_OutputFromInputWc274 * 2;
            if ((code & 1) != 0)
                s_OutputFromInputWc274 = s_OutputFromInputWc274 | 1;
            s_putstep = s_putstep + 1;
            if (s_putstep == 8)
            {
                if (s_putcount_Wc274 >= s_InputFromBufWc274)
                {
                    s_InputFromBufWc274 = s_InputFromBufWc274 + 100;
                    s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_InputFromBufWc274);
                    if ((void *)s_outbuf == null)
                    {
                        return -1;
                    }
                }
                *((sbyte *)((long)s_outbuf + s_putcount_Wc274)) = unchecked ((sbyte)s_OutputFromInputWc274);
                s_putcount_Wc274 = s_putcount_Wc274 + 1;
                s_putstep = 0;
                s_putbytes = s_putbytes + 1;
            }
            code = code >> 1;
            count = count + 1;
        }
        return 0;
    }

    //function     : bz
    //returns      : int
    public static unsafe int bz ()
    {
        // Flushes a part-filled byte by shifting the pending bits to the top, with the low bits
        // zero. For example, 3 pending bits are shifted left by 5.
        if (s_putstep > 0)
        {
            if (s_putcount_Wc274 >= s_InputFromBufWc274)
            {
                s_InputFromBufWc274 = s_InputFromBufWc274 + 100;
                s_outbuf = (byte *)realloc ((void *)s_outbuf, (uint)s_InputFromBufWc274);
                if ((void *)s_outbuf == null)
                {
                    return -1;
                }
            }
            *((sbyte *)((long)s_outbuf + s_putcount_Wc274)) = unchecked ((sbyte)(s_OutputFromInputWc274 << 8 - s_putstep));
            s_putcount_Wc274 = s_putcount_Wc274 + 1;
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
                *((Byte *)(i + (long)source)) = Source[i];
            // The output buffer is only as large as the input, so LZRW_Compression has to fit its
            // result into Source.Length bytes.
            Byte *dest = (Byte *)Module.malloc ((uint)Source.Length);
            ushort length = Module.LZRW_Compression (source, dest, (ushort)Source.Length);
            Module.free ((void *)source);
            if (dest == null)
            {
                return null;
            }
            Byte[] result = new Byte[length];
            result.Initialize ();
            for (int i = 0; i < length; i++)
                result[i] = *((Byte *)((long)dest + i));
            Module.free ((void *)dest);
            return result;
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
                *((Byte *)(i + (long)source)) = Source[i];
            // The decode buffer is always the 65535-byte maximum, whatever the packed size.
            Byte *dest = (Byte *)Module.malloc ((uint)65535);
            ushort length = Module.LZRW_Decompression (source, dest, (ushort)Source.Length, (ushort)65535);
            Module.free ((void *)source);
            if (dest == null)
            {
                return null;
            }
            // length can be more than what LZRW_Decompression wrote, so the bytes past that point
            // come from uninitialised malloc memory.
            Byte[] result = new Byte[length];
            result.Initialize ();
            for (int i = 0; i < length; i++)
                result[i] = *((Byte *)((long)dest + i));
            Module.free ((void *)dest);
            return result;
        }

    //function     : Pack
    //arguments    :
        public Pack ()
        {
        }
    }
}
