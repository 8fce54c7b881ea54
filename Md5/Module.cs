/*
 * Computes MD5 digests and renders them as lowercase hex, next to native imports and small helpers
 * that work on the raw memory layouts of string, buffer, handle, registry key, BSTR and VARIANT
 * wrappers. The MD5 path calls MD5Init, then MD5Update any number of times, then MD5Final, all on
 * one MD5_CTX: four state words, a two-word bit count at words 4 and 5, and a 64-byte block buffer
 * at byte 24. MDPrint then writes the 16 digest bytes into the static hexDigest array, which the
 * caller reads afterwards, so that read must follow MDPrint. The helpers reach fields through
 * fixed byte offsets, so each one depends on the layout it assumes.
 */
using std;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;

internal unsafe partial class Module
{
    /// <summary>
    /// Only bit 0 is used: SelectThunk sets it after its first version query, so GetVersion runs
    /// once.
    /// </summary>
    public static uint versionCheckGuard;

    /// <summary>
    /// Cached by SelectThunk on its first call and reused on later calls.
    /// </summary>
    public static bool isWin9x;

    /// <summary>
    /// Holds the byte most recently copied by StoreByte.
    /// </summary>
    public static byte retTemp;

    /// <summary>
    /// The 32 lowercase hex digits that Convert2Hex writes, two per digest byte.
    /// </summary>
    public static char[] hexDigest = new char[32];

    /// <summary>
    /// MD5's per-step additive constants, one for each of the 64 steps.
    /// </summary>
    private static readonly uint[] stepConstants =
    {
        0xd76aa478u, 0xe8c7b756u, 0x242070dbu, 0xc1bdceeeu, 0xf57c0fafu, 0x4787c62au, 0xa8304613u, 0xfd469501u,
        0x698098d8u, 0x8b44f7afu, 0xffff5bb1u, 0x895cd7beu, 0x6b901122u, 0xfd987193u, 0xa679438eu, 0x49b40821u,
        0xf61e2562u, 0xc040b340u, 0x265e5a51u, 0xe9b6c7aau, 0xd62f105du, 0x02441453u, 0xd8a1e681u, 0xe7d3fbc8u,
        0x21e1cde6u, 0xc33707d6u, 0xf4d50d87u, 0x455a14edu, 0xa9e3e905u, 0xfcefa3f8u, 0x676f02d9u, 0x8d2a4c8au,
        0xfffa3942u, 0x8771f681u, 0x6d9d6122u, 0xfde5380cu, 0xa4beea44u, 0x4bdecfa9u, 0xf6bb4b60u, 0xbebfbc70u,
        0x289b7ec6u, 0xeaa127fau, 0xd4ef3085u, 0x04881d05u, 0xd9d4d039u, 0xe6db99e5u, 0x1fa27cf8u, 0xc4ac5665u,
        0xf4292244u, 0x432aff97u, 0xab9423a7u, 0xfc93a039u, 0x655b59c3u, 0x8f0ccc92u, 0xffeff47du, 0x85845dd1u,
        0x6fa87e4fu, 0xfe2ce6e0u, 0xa3014314u, 0x4e0811a1u, 0xf7537e82u, 0xbd3af235u, 0x2ad7d2bbu, 0xeb86d391u
    };

    /// <summary>
    /// Left-rotation amounts: four per round, used in turn by the round's 16 steps.
    /// </summary>
    private static readonly int[] shiftAmounts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern void* memmove(void* destination, void* source, uint count);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ReleaseLock(_Lockit* lockit);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _Lockit* AcquireLock(_Lockit* lockit, int kind);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int InterlockedExchange(int* target, int value);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern uint GetACP();

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int GetLocaleInfoA(uint locale, uint type, sbyte* data, int size);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern uint GetThreadLocale();

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int GetVersionExA(_OSVERSIONINFOA* versionInfo);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int MultiByteToWideChar(uint codePage, uint flags, sbyte* source, int sourceLength, ushort* target, int targetLength);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int WideCharToMultiByte(uint codePage, uint flags, ushort* source, int sourceLength, sbyte* target, int targetLength, sbyte* defaultChar, int* usedDefaultChar);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern void* malloc(uint size);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern void free(void* memory);

    [DllImport("oleaut32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern uint SysStringByteLen(ushort* bstr);

    [DllImport("oleaut32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern ushort* SysAllocStringByteLen(sbyte* source, uint length);

    [DllImport("oleaut32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int VariantCopy(tagVARIANT* destination, tagVARIANT* source);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern uint GetVersion();

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int CompareStringA(uint locale, uint flags, sbyte* first, int firstLength, sbyte* second, int secondLength);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int lstrlenW(ushort* text);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int lstrcmpiA(sbyte* first, sbyte* second);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern ushort* wcscpy(ushort* destination, ushort* source);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int lstrlenA(sbyte* text);

    [DllImport("user32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* CharLowerA(sbyte* text);

    [DllImport("user32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* CharUpperA(sbyte* text);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strcat(sbyte* destination, sbyte* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void delete(void* memory);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void* @new(uint size);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern int toupper(int character);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern uint strlen(sbyte* text);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern uint GetEnvironmentVariableA(sbyte* name, sbyte* buffer, uint size);

    [DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
    public static extern int GetStringTypeExA(uint locale, uint infoType, sbyte* source, int sourceLength, ushort* charTypes);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ThrowLengthError(_String_base* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void DestroyException(exception* error);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ReleaseObject(void* instance);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ThrowOutOfRange(_String_base* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern exception* CopyException(exception* target, exception* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int RunNativeHelper(void* first, uint size, void* second);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void AddLocaleReference(int implementation);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void AssignSubstring(BasicString* target, BasicString* right, uint position, uint count);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ThrowHResult(int hr);

    public static void CopyChar(sbyte* left, sbyte* right)
    {
        *left = *right;
    }

    public static sbyte* CopyBytes(sbyte* first1, sbyte* first2, uint count)
    {
        // Uses memmove, so the source and destination ranges may overlap; returns the destination.
        return (sbyte*)memmove(first1, first2, count);
    }

    public static AllocatorBase* AssignFrom(AllocatorBase* target, AllocatorBase* other)
    {
        return target;
    }

    public static sbyte* GetWhat(runtime_error* error)
    {
        // The message string sits 12 bytes into the error object; GetCString then picks the inline
        // or heap storage.
        return GetCString((BasicString*)((byte*)error + 12));
    }

    public static _Timevec* MoveAssign(_Timevec* target, _Timevec* right)
    {
        *(void**)target = *(void**)right;
        *(void**)right = null;
        // Ownership moves: right's pointer slot is nulled, so only target still refers to the
        // object.
        return target;
    }

    public static _Timevec* TransferFrom(_Timevec* target, _Timevec* right)
    {
        *(void**)target = *(void**)right;
        *(void**)right = null;
        return target;
    }

    public static locale* AssignLocale(locale* target, locale* right)
    {
        // The first int of a locale is copied and then passed to AddLocaleReference, so both
        // locales share one implementation.
        int implementation = *(int*)right;
        *(int*)target = implementation;
        AddLocaleReference(implementation);
        return target;
    }

    public static void* InterlockedExchangePointer(void** pp, void* pNew)
    {
        // The pointer goes through the 32-bit int exchange, and the old value comes back cast to a
        // pointer.
        return (void*)InterlockedExchange((int*)pp, (int)pNew);
    }

    public static uint GetSentinelValue()
    {
        return 3u;
    }

    public static ushort* AtlA2WHelper(ushort* lpw, sbyte* lpa, int nChars, uint acp)
    {
        if (lpw == null)
        {
            return null;
        }
        *lpw = 0;
        // A source length of -1 converts up to and including the terminator; lpw was first set to
        // an empty string, so it stays valid if the conversion writes nothing.
        MultiByteToWideChar(acp, 0u, lpa, -1, lpw, nChars);
        return lpw;
    }

    public static sbyte* AtlW2AHelper(sbyte* lpa, ushort* lpw, int nChars, uint acp)
    {
        if (lpa == null)
        {
            return null;
        }
        *lpa = 0;
        // As in AtlA2WHelper: converts through the terminator, and lpa starts as an empty string.
        WideCharToMultiByte(acp, 0u, lpw, -1, lpa, nChars, null, null);
        return lpa;
    }

    public static CAtlException* AssignHResult(CAtlException* exception, int hr)
    {
        *(int*)exception = hr;
        return exception;
    }

    public static void* AllocateMemory(uint nBytes)
    {
        return malloc(nBytes);
    }

    public static void FreeMemory(void* p)
    {
        free(p);
    }

    public static CComBSTR* AssignBstr(CComBSTR* target, CComBSTR* src)
    {
        ushort* source = *(ushort**)src;
        // The copy uses the byte length rather than a terminator, so every byte of the source is
        // kept; a null source gives a null target.
        ushort* copy = source == null ? null : SysAllocStringByteLen((sbyte*)source, SysStringByteLen(source));
        *(ushort**)target = copy;
        // Throws only when a non-null source could not be copied; target already holds null by
        // then.
        if (source != null && copy == null)
        {
            ThrowHResult(-2147024882);
        }
        return target;
    }

    public static ushort* CopyBstr(CComBSTR* bstr)
    {
        ushort* source = *(ushort**)bstr;
        if (source == null)
        {
            return null;
        }
        // Returns a new allocation that the caller owns; a null source gives null with nothing
        // allocated.
        return SysAllocStringByteLen((sbyte*)source, SysStringByteLen(source));
    }

    public static bool IsEmpty(CComBSTR* bstr)
    {
        return *(ushort**)bstr == null;
    }

    public static CComVariant* AssignVariant(CComVariant* target, CComVariant* varSrc)
    {
        *(short*)target = 0;
        // Target's type field is zeroed first, so VariantCopy treats it as empty and does not
        // release whatever it held before.
        int hr = VariantCopy((tagVARIANT*)target, (tagVARIANT*)varSrc);
        // On failure the variant is rewritten to carry the failing HRESULT at offset 8 in place of
        // copied data.
        if (hr < 0)
        {
            *(short*)target = 10;
            *(int*)((byte*)target + 8) = hr;
        }
        return target;
    }

    public static int CopyVariant(CComVariant* target, tagVARIANT* pSrc)
    {
        // Unlike AssignVariant, target is not cleared first and a failure is only returned, not
        // stored in the variant.
        return VariantCopy((tagVARIANT*)target, pSrc);
    }

    public static void CopyVariantChecked(CComVariant* target, tagVARIANT* pSrc)
    {
        // Same failure handling as AssignVariant, but target's type field is not reset before the
        // copy.
        int hr = VariantCopy((tagVARIANT*)target, pSrc);
        if (hr < 0)
        {
            *(short*)target = 10;
            *(int*)((byte*)target + 8) = hr;
        }
    }

    public static CHandle* TransferHandle(CHandle* target, CHandle* source)
    {
        *(void**)target = null;
        // Ownership moves: the source slot is nulled so only target holds the handle.
        void* handle = *(void**)source;
        *(void**)source = null;
        *(void**)target = handle;
        return target;
    }

    public static void AttachHandle(CHandle* target, void* handle)
    {
        *(void**)target = handle;
    }

    /// <summary>
    /// Hands the handle to the caller and nulls the slot, so the wrapper no longer refers to it.
    /// </summary>
    public static void* DetachHandle(CHandle* source)
    {
        void* handle = *(void**)source;
        *(void**)source = null;
        return handle;
    }

    public static CRegKey* TransferRegKey(CRegKey* target, CRegKey* key)
    {
        *(HKEY__**)target = null;
        // Same transfer as TransferHandle, for a registry key handle.
        HKEY__* handle = *(HKEY__**)key;
        *(HKEY__**)key = null;
        *(HKEY__**)target = handle;
        return target;
    }

    public static HKEY__* DetachKey(CRegKey* key)
    {
        HKEY__* handle = *(HKEY__**)key;
        *(HKEY__**)key = null;
        return handle;
    }

    public static void AttachKey(CRegKey* key, HKEY__* hKey)
    {
        *(HKEY__**)key = hKey;
    }

    public static void SelectThunk(void** ppThunk, void* pfnWin9x, void* pfnNT)
    {
        // Bit 0 of the guard records that the version was already read, so GetVersion runs only on
        // the first call.
        if ((versionCheckGuard & 1u) == 0u)
        {
            versionCheckGuard |= 1u;
            // A set high bit in GetVersion's result selects the Win9x pointer; otherwise the NT
            // pointer is used.
            isWin9x = (GetVersion() >> 31 & 1u) != 0u;
        }
        void* thunk = isWin9x ? pfnWin9x : pfnNT;
        // The chosen function pointer is stored with an interlocked exchange, so a reader sees
        // either the old or the new pointer.
        InterlockedExchange((int*)ppThunk, (int)thunk);
    }

    public static void MD5Init(MD5_CTX* context)
    {
        uint* words = (uint*)context;
        // Words 4 and 5 are the low and high halves of the message length in bits; they start at
        // zero.
        words[5] = 0u;
        words[4] = 0u;
        // The standard MD5 initial chaining values, stored as state words A to D.
        words[0] = 0x67452301u;
        words[1] = 0xEFCDAB89u;
        words[2] = 0x98BADCFEu;
        words[3] = 0x10325476u;
    }

    public static void MD5Update(MD5_CTX* context, byte* input, uint inputLen)
    {
        uint* words = (uint*)context;
        byte* buffer = (byte*)context + 24;
        // Bytes already buffered = (bit count / 8) mod 64; for example, after 70 bytes the count
        // is 560 bits and index is 70 mod 64 = 6.
        uint index = words[4] >> 3 & 63u;

        // Adds the new length in bits; a result smaller than the added amount means the low word
        // wrapped, so a carry goes into the high word.
        words[4] += inputLen << 3;
        if (words[4] < inputLen << 3)
        {
            words[5]++;
        }
        // inputLen << 3 loses the top three bits of inputLen; shifting right by 29 puts them into
        // the high word.
        words[5] += inputLen >> 29;

        // Bytes still needed to fill the current 64-byte block.
        uint partLen = 64u - index;
        uint offset;
        if (inputLen >= partLen)
        {
            // Completes the partial block from the front of the input and hashes it.
            CopyMemory(buffer + index, input, partLen);
            MD5Transform(words, buffer);
            // Hashes each further full 64-byte block straight from the input; the test offset + 63
            // < inputLen means a whole block remains. For index 0 and inputLen 150: the first 64
            // bytes go through the buffer, the loop hashes bytes 64 to 127, and 22 bytes remain.
            for (offset = partLen; offset + 63u < inputLen; offset += 64u)
            {
                MD5Transform(words, input + offset);
            }
            // Leftover bytes go to the start of the buffer now that it is empty.
            index = 0u;
        }
        else
        {
            // Too few bytes to fill the block: all of them are appended at index, for example 20
            // bytes at index 10 fill bytes 10 to 29.
            offset = 0u;
        }
        // Buffers the remainder so a later Update or Final can finish the block.
        CopyMemory(buffer + index, input + offset, inputLen - offset);
    }

    /// <summary>
    /// The MD5 block transform: mixes one 64-byte block into the four state words.
    /// </summary>
    public static void MD5Transform(uint* state, byte* block)
    {
        uint* x = stackalloc uint[16];
        // The block's bytes are read as sixteen little-endian words.
        Decode(x, block, 64u);
        uint a = state[0], b = state[1], c = state[2], d = state[3];
        for (int step = 0; step < 64; step++)
        {
            // Steps 0 to 15 are round 0, 16 to 31 round 1, and so on, each with its own mixing
            // function and word order.
            int round = step >> 4;
            uint f;
            int word;
            switch (round)
            {
                case 0:
                    f = (b & c) | (~b & d);
                    word = step;
                    break;
                case 1:
                    f = (b & d) | (c & ~d);
                    // Round 1 visits words at stride 5 from 1; step 17 gives (85 + 1) & 15 = 6.
                    word = (5 * step + 1) & 15;
                    break;
                case 2:
                    f = b ^ c ^ d;
                    // Round 2 uses stride 3 from 5; step 32 gives 101 & 15 = 5.
                    word = (3 * step + 5) & 15;
                    break;
                default:
                    f = c ^ (b | ~d);
                    // Round 3 uses stride 7 from 0; step 48 gives 336 & 15 = 0.
                    word = (7 * step) & 15;
                    break;
            }
            uint sum = a + f + x[word] + stepConstants[step];
            // Each round cycles through its four shift amounts; step 21 is round 1, position 1, so
            // it uses shiftAmounts[5] = 9.
            int shift = shiftAmounts[round * 4 + (step & 3)];
            // The registers rotate a <- d <- c <- b before b is replaced, so c must take the old b
            // ahead of the update below.
            a = d;
            d = c;
            c = b;
            // The new b is the old b plus sum rotated left by shift bits.
            b += sum << shift | sum >> (32 - shift);
        }
        // The block's result is added to the incoming state, not stored in its place.
        state[0] += a;
        state[1] += b;
        state[2] += c;
        state[3] += d;
        // The decoded words are message data; they are not left behind on the stack.
        FillMemory((byte*)x, 0, 64u);
    }

    /// <summary>
    /// Pads the message to 56 bytes mod 64, appends the bit count, writes the 16-byte digest and
    /// clears the context.
    /// </summary>
    public static void MD5Final(byte* digest, MD5_CTX* context)
    {
        uint* words = (uint*)context;
        byte* bits = stackalloc byte[8];
        // The bit count is captured before padding, because the MD5Update calls below raise it.
        Encode(bits, words + 4, 8u);

        byte* padding = stackalloc byte[64];
        FillMemory(padding, 0, 64u);
        padding[0] = 0x80;
        uint index = words[4] >> 3 & 63u;
        // Pads so the buffered length ends at 56 mod 64, leaving 8 bytes for the count; index 10
        // pads 46 bytes, index 60 pads 60 because 60 + 60 = 120 = 56 + 64.
        uint padLen = index < 56u ? 56u - index : 120u - index;
        MD5Update(context, padding, padLen);
        // These 8 bytes finish the final block, which Update hashes, leaving the buffer empty.
        MD5Update(context, bits, 8u);

        // The four state words, written little-endian, form the 16-byte digest.
        Encode(digest, words, 16u);
        // Clears the whole context, including the state and the buffered message bytes; it must be
        // re-initialised before reuse.
        FillMemory((byte*)context, 0, (uint)sizeof(MD5_CTX));
    }

    public static void Encode(byte* output, uint* input, uint len)
    {
        // Each input word becomes four bytes, low byte first; len is a byte count, and the callers
        // here pass multiples of four.
        for (uint i = 0u, j = 0u; j < len; i++, j += 4u)
        {
            output[j] = (byte)(input[i] & 0xFFu);
            output[j + 1] = (byte)((input[i] >> 8) & 0xFFu);
            output[j + 2] = (byte)((input[i] >> 16) & 0xFFu);
            output[j + 3] = (byte)((input[i] >> 24) & 0xFFu);
        }
    }

    public static void Decode(uint* output, byte* input, uint len)
    {
        for (uint i = 0u, j = 0u; j < len; i++, j += 4u)
        {
            // Inverse of Encode: four bytes, low byte first, form each word.
            output[i] = input[j] | ((uint)input[j + 1] << 8) | ((uint)input[j + 2] << 16) | ((uint)input[j + 3] << 24);
        }
    }

    public static void CopyMemory(byte* output, byte* input, uint len)
    {
        for (uint i = 0u; i < len; i++)
        {
            output[i] = input[i];
        }
    }

    public static void FillMemory(byte* output, int value, uint len)
    {
        for (uint i = 0u; i < len; i++)
        {
            output[i] = (byte)value;
        }
    }

    public static void StoreByte(sbyte* t)
    {
        retTemp = (byte)*t;
    }

    public static byte MDPrint(byte* digest)
    {
        for (uint i = 0u; i < 16u; i++)
        {
            // Digest byte i fills characters 2i and 2i + 1 of hexDigest, so 16 bytes fill all 32.
            Convert2Hex(digest[i], (int)i);
        }
        return 0;
    }

    /// <summary>
    /// Writes the byte's two lowercase hex digits at 2 * position of hexDigest.
    /// </summary>
    public static void Convert2Hex(byte value, int position)
    {
        const string digits = "0123456789abcdef";
        // The high nibble comes first: 167 gives digits[10] = 'a', then digits[7] = '7'.
        hexDigest[2 * position] = digits[value >> 4];
        hexDigest[2 * position + 1] = digits[value & 15];
    }

    public static BasicString* AssignString(BasicString* target, BasicString* right)
    {
        uint* fields = (uint*)target;
        // The layout keeps the reserved capacity at word 6 and the length at word 5; capacity 15
        // and an empty first byte at offset 4 make an empty inline string before the copy.
        fields[6] = 15u;
        fields[5] = 0u;
        *(sbyte*)(fields + 1) = 0;
        // A count of uint.MaxValue asks for the whole of right from position 0.
        AssignSubstring(target, right, 0u, uint.MaxValue);
        return target;
    }

    public static void ResetString(BasicString* value)
    {
        uint* fields = (uint*)value;
        // A capacity of 16 or more means offset 4 holds a heap pointer, which is freed before the
        // string returns to the empty inline state.
        if (16u <= fields[6])
        {
            delete(*(void**)(fields + 1));
        }
        fields[6] = 15u;
        fields[5] = 0u;
        *(sbyte*)(fields + 1) = 0;
    }

    public static uint GetSize(BasicString* value)
    {
        return ((uint*)value)[5];
    }

    public static SmallBuffer* Initialize(SmallBuffer* buffer)
    {
        *(sbyte**)buffer = null;
        return buffer;
    }

    public static void ReleaseIfAllocated(SmallBuffer* buffer)
    {
        // The pointer equals the inline area at offset 4 when the data is stored in the buffer
        // itself, and then nothing is freed.
        if (*(sbyte**)buffer != (sbyte*)buffer + 4)
        {
            FreeBuffer(buffer);
        }
    }

    public static sbyte* GetBuffer(SmallBuffer* buffer)
    {
        return *(sbyte**)buffer;
    }

    public static sbyte* AllocateElements(SmallBuffer* buffer, uint nElements)
    {
        // Requests over 128 go to the heap; anything smaller uses the inline area at offset 4.
        if (nElements > 128u)
        {
            AllocateHeap(buffer, nElements);
        }
        else
        {
            *(sbyte**)buffer = (sbyte*)buffer + 4;
        }
        return *(sbyte**)buffer;
    }

    public static void ReleaseBuffer(HeapBuffer* buffer)
    {
        sbyte* data = *(sbyte**)buffer;
        // As in ReleaseIfAllocated, only a pointer other than the inline area at offset 4 is
        // freed.
        if (data != (sbyte*)buffer + 4)
        {
            free(data);
        }
    }

    public static sbyte* GetData(HeapBuffer* buffer)
    {
        return *(sbyte**)buffer;
    }

    public static sbyte* GetCString(BasicString* value)
    {
        // Same capacity test as ResetString: 16 or more means the characters live in the heap
        // block pointed to from offset 4.
        if (16u <= ((uint*)value)[6])
        {
            return *(sbyte**)((byte*)value + 4);
        }
        return (sbyte*)value + 4;
    }

    public static void ResetBuffer(BasicString* value, bool _Built)
    {
        uint* fields = (uint*)value;
        // The heap block is freed only when _Built is set and the capacity shows heap storage; the
        // string is reset to empty inline form in all cases.
        if (_Built && 16u <= fields[6])
        {
            delete(*(void**)(fields + 1));
        }
        fields[6] = 15u;
        fields[5] = 0u;
        *(sbyte*)(fields + 1) = 0;
    }

    public static AllocatorHolder* AssignAllocator(AllocatorHolder* holder, Allocator* _Al)
    {
        return holder;
    }

    public static Allocator* CopyAllocator(Allocator* target, Allocator* other)
    {
        return target;
    }

    public static sbyte* AllocateBytes(SmallBuffer* buffer, uint nBytes)
    {
        if (nBytes > 128u)
        {
            AllocateHeap(buffer, nBytes);
        }
        else
        {
            *(sbyte**)buffer = (sbyte*)buffer + 4;
        }
        return *(sbyte**)buffer;
    }

    public static void FreeBuffer(SmallBuffer* buffer)
    {
        free(*(sbyte**)buffer);
    }

    public static void ConvertFromWide(HeapBuffer* buffer, ushort* psz, uint nCodePage)
    {
        if (psz == null)
        {
            *(sbyte**)buffer = null;
            return;
        }
        // The length includes the terminator, and the buffer is sized at two bytes per wide
        // character.
        int length = lstrlenW(psz) + 1;
        int byteCount = length * 2;
        // Above 128 bytes a heap block is allocated and stored in the buffer before conversion.
        if (byteCount > 128)
        {
            sbyte* data = (sbyte*)malloc((uint)byteCount);
            *(sbyte**)buffer = data;
            if (data == null)
            {
                ThrowHResult(-2147024882);
            }
        }
        // Converts the whole string with its terminator into the buffer's data pointer.
        WideCharToMultiByte(nCodePage, 0u, psz, length, *(sbyte**)buffer, byteCount, null, null);
    }

    public static sbyte* GetRawCString(BasicString* value)
    {
        if (16u <= ((uint*)value)[6])
        {
            return *(sbyte**)((byte*)value + 4);
        }
        return (sbyte*)value + 4;
    }

    public static void DeallocateChars(Allocator* allocator, sbyte* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    public static void AllocateHeap(SmallBuffer* buffer, uint nBytes)
    {
        // A null result raises an HRESULT through ThrowHResult instead of storing null.
        sbyte* data = (sbyte*)malloc(nBytes);
        if (data == null)
        {
            ThrowHResult(-2147024882);
        }
        *(sbyte**)buffer = data;
    }

    public static uint GetMaxSize(BasicString* value)
    {
        // One less than uint.MaxValue.
        return 4294967294u;
    }

    public static sbyte* AllocateChars(Allocator* allocator, uint _Count, void* hint)
    {
        return (sbyte*)@new(_Count);
    }

    public static uint GetMaxAllocationSize(Allocator* allocator)
    {
        return uint.MaxValue;
    }

    public static sbyte* AllocateRaw(uint _Count, sbyte* hint)
    {
        return (sbyte*)@new(_Count);
    }
}
