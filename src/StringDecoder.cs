/*
 * Resolves integer ids to strings stored in an embedded resource stream and caches each decoded
 * string. The static constructor records how it was first reached, in flags and entropy. The first
 * cache miss opens the stream, reads the key settings and derives seed from entropy and the
 * current timestamp. Each lookup maps its id to a stream offset, reads an optional per-entry key
 * and a header under lock(cache), then decodes the bytes outside the lock with a chained
 * keystream, an optional public key token pass and optional decompression.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class StringDecoder
{
    /// <summary>
    /// Accumulates caller-check results; lookups compare it with fixed values to choose normal
    /// decoding, a three-character fallback or a numeric replacement string.
    /// </summary>
    private static Int32 state;
    private static DecodeFlags flags;
    /// <summary>
    /// Entry key length used when no shared key is stored; -1 means each entry carries its own
    /// length in the stream.
    /// </summary>
    private static Int16 keyLength;
    /// <summary>
    /// Set when the stream stores one key for all entries, which then replaces per-entry keys.
    /// </summary>
    private static Byte[] sharedKey;
    private static Int32 seed;
    private static Byte[] publicKeyToken;
    private static EncodedStreamReader reader;
    /// <summary>
    /// Decoded strings by id; it is also the object that every lock uses to guard the reader and
    /// the shared fields.
    /// </summary>
    private static ConcurrentDictionary<Int32, String> cache;
    /// <summary>
    /// Written by the static constructor, then consumed and zeroed when the seed is first derived.
    /// </summary>
    private static Int32 entropy;

    /// <summary>
    /// Takes the frame two levels up, or frame 1 of a full trace when that frame is missing. The
    /// caller's declaring type picks the flag: RuntimeMethodHandle gives ReflectionCaller, a null
    /// type defers to IsTrustedCaller, and any other type gives KnownCaller. Each branch folds a
    /// different value into hash, which is then added to entropy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static StringDecoder()
    {
        Int32 hash;
        Int32 baseValue = 852597499;
        Int32 depth;
        Int32 offset = -759035242 - baseValue;
        cache = new ConcurrentDictionary<Int32, String>();
        depth = 2;
        StackFrame frame;
        // Skipping two frames and then reading frame 0 reaches the caller's caller; depth ends at
        // 0 and is reused as the frame index.
        StackTrace trace = new StackTrace(depth, false);
        depth -= 2;
        frame = trace.GetFrame(depth);
        Int32 frameIndex = depth;
        if (frame == null)
        {
            trace = new StackTrace();
            frameIndex = 1;
            frame = trace.GetFrame(frameIndex);
        }
        hash = ~-~-(-~~-~(-1893150067 ^ baseValue ^ offset)) ^ ~-(-~~-~-~(-2144940679 - baseValue + offset));
        Type callerType;
        MethodBase callerMethod = frame?.GetMethod();
        if (frame != null)
        {
            hash ^= ~-~-(-~~-~((-1075317405 ^ baseValue) - offset));
        }
        callerType = callerMethod?.DeclaringType;
        if (callerType == typeof(RuntimeMethodHandle))
        {
            hash ^= (1830736321 + baseValue ^ offset) + depth;
            flags |= DecodeFlags.ReflectionCaller;
        }
        else if (callerType == null)
        {
            if (IsTrustedCaller(trace, frameIndex))
            {
                hash ^= -~~-(-~-~~((-1390310589 ^ baseValue) - offset)) - depth;
                flags = DecodeFlags.KnownCaller | flags;
            }
            else
            {
                flags = DecodeFlags.UnknownCaller | flags;
                hash ^= -~-~-~~-(-~~(758998198 + baseValue + offset));
            }
        }
        else
        {
            flags |= DecodeFlags.KnownCaller;
            hash ^= -~-~-~~-~-~(baseValue ^ 1390303100 ^ offset) - depth;
        }
        entropy = hash + entropy;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static String GetString(Int32 id)
    {
        // Fast path that returns a cached string without taking the lock; a miss decodes with
        // caching enabled.
        if (cache.TryGetValue(id, out String s))
        {
            return s;
        }
        return GetString(id, true);
    }
    /// <summary>
    /// Loops only to follow redirects: an entry can point to another id, which is looked up in the
    /// cache first and otherwise read in turn. Every stream read and shared-field read happens
    /// inside lock(cache), and the decoding after the loop works on local copies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static String GetString(Int32 id, Boolean store)
    {
        Int32 keyA = -781220644;
        Int32 keyB = keyA ^ 1725683582;
        Int32 word;
        Int32 seedValue;
        String result = null;
        Boolean redirected = false;
        StringBuilder builder;
        Byte[] key;
        Byte[] data;
        Int32 header;
        Int32 rawHeader;
        Int32 marker;
        Int32 stateSnapshot;
        Int32 expectedLength;
        Byte[] token;
        while (true)
        {
            if (redirected && cache.TryGetValue(id, out result))
            {
                return result;
            }
            lock (cache)
            {
                // The reader is null on the first miss and again after the cache reaches 63
                // entries, so this block can run more than once.
                if (reader == null)
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    state |= -1994635780 - keyA ^ keyB;
                    builder = new StringBuilder();
                    word = (keyA ^ 115013492) - keyB;
                    builder.Append((Char)(word >> 16)).Append((Char)word);
                    word = keyA + -1763686518 + keyB;
                    builder.Append((Char)word).Append((Char)(word >> 16));
                    word = 1188296567 ^ keyA ^ keyB;
                    builder.Append((Char)(word >> 16)).Append((Char)word);
                    word = keyA + -1763752061 + keyB;
                    builder.Append((Char)(word >> 16)).Append((Char)word);
                    word = -1456801662 - keyA - keyB;
                    builder.Append((Char)(word >> 16)).Append((Char)word);
                    word = 1188099965 ^ keyA ^ keyB;
                    builder.Append((Char)word).Append((Char)(word >> 16));
                    Stream stream = executingAssembly.GetManifestResourceStream(builder.ToString());
                    Int32 depth = 2;
                    StackTrace stackTrace = new StackTrace(depth, false);
                    state ^= -1994133052 - keyA - keyB | depth;
                    depth -= 2;
                    StackFrame stackFrame = stackTrace.GetFrame(depth);
                    Int32 frameIndex = depth;
                    if (stackFrame == null)
                    {
                        stackTrace = new StackTrace();
                        frameIndex = 1;
                        stackFrame = stackTrace.GetFrame(frameIndex);
                    }
                    MethodBase method = stackFrame?.GetMethod();
                    state ^= depth + ((keyA ^ -1725683710) + keyB);
                    Type callerType = method?.DeclaringType;
                    if (stackFrame == null)
                    {
                        state ^= -1993920207 - keyA - keyB;
                    }
                    Boolean suspicious = callerType == typeof(RuntimeMethodHandle);
                    state ^= 1994139682 + keyA + keyB;
                    if (!suspicious)
                    {
                        suspicious = callerType == null;
                        if (suspicious)
                        {
                            if (IsTrustedCaller(stackTrace, frameIndex))
                            {
                                suspicious = false;
                            }
                            else
                            {
                                state ^= (keyA ^ 1725442281) - keyB;
                            }
                        }
                    }
                    if (suspicious == (stackTrace != null))
                    {
                        state = 32 ^ state;
                    }
                    state ^= -1994141792 - keyA ^ keyB | 1 + depth;
                    reader = new EncodedStreamReader(stream);
                    // The first stored value sets the key mode. A nonzero value is the byte count
                    // of a shared key, which is read now. Zero means a second value follows,
                    // giving the per-entry key length, or -1 for lengths stored with each entry.
                    Int16 storedKeyLength = (Int16)(reader.ReadInt16() ^ (Int16)~-(-~~-(-~~-~((1725715163 ^ keyA) - keyB))));
                    if (storedKeyLength == 0)
                    {
                        keyLength = (Int16)(reader.ReadInt16() ^ (Int16)~-~-(-~~-~(1994160012 + keyA ^ keyB)));
                    }
                    else
                    {
                        sharedKey = reader.ReadBytes(storedKeyLength);
                    }
                    AssemblyName assemblyName = GetAssemblyName(executingAssembly);
                    publicKeyToken = GetPublicKeyToken(assemblyName);
                    // The seed mixes the constructor's entropy, which is then cleared, with the
                    // current Stopwatch timestamp and the output of a SeedSequence loop. It stays
                    // in seed for later lookups while the reader is open.
                    seedValue = entropy;
                    seedValue ^= -552915732 - keyA - keyB;
                    entropy = 0;
                    seedValue ^= (Int32)Stopwatch.GetTimestamp();
                    seedValue ^= -37735264 + keyA ^ keyB;
                    Int32 accumulator = 0;
                    Int32 mix = seedValue;
                    IEnumerator<Int32> enumerator = new Sequences.SeedSequence(431698232 - keyA | keyB) { Seed = mix }.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            Int32 value = enumerator.Current;
                            mix ^= accumulator - value << 2;
                            accumulator += mix >> 3;
                        }
                    }
                    finally
                    {
                        if (enumerator != null)
                        {
                            enumerator.Dispose();
                        }
                    }
                    Int32 product = mix * ((1725688979 ^ keyA) - keyB) % (-2021481685 - keyA ^ keyB);
                    seedValue ^= ~-(-~~-(-~-~~(1732644662 + keyA + keyB)));
                    Int32 adjustment = product - (keyA + 469992277 + keyB) ^ (keyA ^ -268049071 ^ keyB);
                    seedValue = adjustment + seedValue;
                    seed = seedValue;
                    state = state & (-1984220756 - keyA ^ keyB) ^ (1725688570 ^ keyA) - keyB;
                    if (((Int32)flags & ~-(-~~-(-~~-~(431698216 - keyA | keyB)))) == 0)
                    {
                        state = 1725660356 ^ keyA ^ keyB;
                    }
                }
                else
                {
                    seedValue = seed;
                }
                // While state holds this value, every lookup returns a fixed three-character
                // string instead of reading the stream.
                if (state == keyA + -431654272 - keyB)
                {
                    Char[] fallback = new Char[3];
                    fallback[0] = (Char)(431698322 - keyA + keyB);
                    fallback[1] = '0';
                    fallback[2] = (Char)((keyA ^ 1725683494) - keyB);
                    return new String(fallback);
                }
                // The id, the constants and seedValue are XORed into an absolute stream offset for
                // the entry.
                Int32 position = id ^ (keyA + 2145244709 ^ keyB) ^ seedValue;
                position ^= 537166695 - keyA + keyB;
                reader.GetStream().Position = position;
                if (sharedKey != null)
                {
                    key = sharedKey;
                }
                else
                {
                    Int16 length;
                    // With keyLength -1 the length comes before the entry, masked with the offset;
                    // a length of 0 leaves key null.
                    if (keyLength == -1)
                    {
                        length = (Int16)(reader.ReadInt16() ^ keyA + -431688707 - keyB ^ position);
                    }
                    else
                    {
                        length = keyLength;
                    }
                    if (length == 0)
                    {
                        key = null;
                    }
                    else
                    {
                        key = reader.ReadBytes(length);
                        // Each key byte is XORed with one byte of seed, cycling from low to high:
                        // indexes 0 to 3 use bits 0-7, 8-15, 16-23 and 24-31, and index 4 starts
                        // again at bits 0-7.
                        for (Int32 keyIndex = 0; keyIndex != key.Length; keyIndex++)
                        {
                            key[keyIndex] ^= (Byte)(seed >> ((keyIndex & 3) << 3));
                        }
                    }
                }
                header = reader.ReadInt32() ^ position ^ -~~-(-~-~~(1886676793 - keyA ^ keyB)) ^ seedValue;
                // This header value marks a redirect. The next four bytes, taken from most to
                // least significant in the order 1, 3, 0, 2, are combined with a seed-derived
                // value to give the id to read instead. The result is then cached under that id,
                // not the original one.
                if (header == (keyA ^ -1725683584 | keyB))
                {
                    Byte[] redirect = reader.ReadBytes(4);
                    id = keyA + 1311470980 + keyB ^ seedValue;
                    id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ -id;
                    redirected = true;
                    continue;
                }
                marker = -1992531708 - keyA - keyB;
                // State is copied while the lock is held; the checks after the loop compare this
                // copy with marker rather than reading the shared field.
                stateSnapshot = state;
                expectedLength = stateSnapshot - 12;
                rawHeader = header;
                // The masked header is the entry's byte count; the unmasked copy keeps the flag
                // bits that are tested after the loop.
                header &= (keyA ^ -1994119039) + keyB;
                data = reader.ReadBytes(header);
                token = publicKeyToken;
            }
            break;
        }
        // These three header bits select ASCII output, decompression and skipping the cache.
        Boolean isAscii = (rawHeader & (153344126 - keyA ^ keyB)) != 0;
        Boolean isCompressed = (rawHeader & keyA + 105172678 - keyB) != 0;
        Boolean skipCache = (rawHeader & (1495541890 ^ keyA) + keyB) != 0;
        Byte[] keyBytes = key;
        Byte[] buffer = data;
        // Needs a key of at least three bytes: byte 1 is mixed into every output byte, and bytes 0
        // and 2 seed the generator.
        Byte keyByte = keyBytes[1];
        Int32 bufferLength = buffer.Length;
        Byte previous = (Byte)(bufferLength + 11 ^ 7 + keyByte);
        UInt32 generator = (keyBytes[0] | (UInt32)keyBytes[2] << 8) + ((UInt32)previous << 3);
        UInt16 keystream = 0;
        // A linear congruential generator advances once per two bytes. The low byte of its upper
        // 16 bits decodes each even index, and the next byte decodes the odd index after it. Each
        // output byte is the input XORed with key byte 1, with 3 plus the previous input byte, and
        // with the stream byte, so every step depends on the undecoded byte before it.
        for (Int32 index = 0; index < bufferLength; index++)
        {
            if ((index & 1) == 0)
            {
                generator = generator * (UInt32)(-1993925509 - keyA - keyB) + (UInt32)(1727875517 ^ keyA ^ keyB);
                keystream = (UInt16)(generator >> 16);
            }
            Byte streamByte = (Byte)keystream;
            keystream >>= 8;
            Byte current = buffer[index];
            buffer[index] = (Byte)(current ^ keyByte ^ 3 + previous ^ streamByte);
            previous = current;
        }
        data = buffer;
        // When the state snapshot equals marker, this pass runs exactly when a public key token
        // exists. Each byte is XORed with token byte (index mod 8) rotated left by three bits, so
        // 0x81 becomes 0x0C.
        if (token != null != !(stateSnapshot == marker))
        {
            for (Int32 tokenIndex = 0; tokenIndex < header; tokenIndex++)
            {
                Byte tokenByte = token[tokenIndex & 7];
                tokenByte = (Byte)(tokenByte << 3 | tokenByte >> 5);
                data[tokenIndex] = (Byte)(data[tokenIndex] ^ tokenByte);
            }
        }
        Int32 outputLength;
        Byte[] output;
        if (!isCompressed)
        {
            outputLength = header;
            output = data;
        }
        else
        {
            // Compressed data starts with the output length, whose most significant byte is at
            // index 1, followed by indexes 0, 3 and 2. For the bytes 00 00 10 00 that length is
            // 16, and decompression starts at offset 4.
            outputLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
            output = new Byte[outputLength];
            Decompress(data, 4, output);
        }
        // ASCII mode widens each byte to a char and applies only when the state matched marker;
        // otherwise the bytes are read as UTF-16 little-endian.
        if (isAscii && expectedLength == marker - 12)
        {
            Char[] asciiChars = new Char[outputLength];
            for (Int32 charIndex = 0; charIndex < outputLength; charIndex = 1 + charIndex)
            {
                asciiChars[charIndex] = (Char)output[charIndex];
            }
            result = new String(asciiChars);
        }
        else
        {
            result = Encoding.Unicode.GetString(output, 0, output.Length);
        }
        expectedLength += 431698361 - keyA + keyB + (3 & expectedLength) << 5;
        // When this comparison fails, the decoded text is replaced by a number formatted from the
        // id, the header length and the state.
        if (expectedLength != marker - 12 + ((1725681917 ^ keyA) - keyB + (marker - 12 & 3) << 5))
        {
            Int32 number = id + header ^ 432634802 - keyA + keyB ^ expectedLength & (-431697453 + keyA ^ keyB);
            builder = new StringBuilder();
            word = -1994139434 - keyA - keyB;
            builder.Append((Char)(Byte)word);
            result = number.ToString(builder.ToString());
        }
        // Strings are interned and cached unless the header's skip bit is set or store is false.
        // When the count reaches exactly 63, the reader and the key material are released under
        // the lock, and a later miss reopens the stream.
        if (!skipCache & store)
        {
            result = String.Intern(result);
            cache[id] = result;
            if (cache.Count == 63)
            {
                lock (cache)
                {
                    reader.Close();
                    reader = null;
                    sharedKey = null;
                    publicKeyToken = null;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Falls back to parsing the full name when GetName throws.
    /// </summary>
    private static AssemblyName GetAssemblyName(Assembly assembly)
    {
        try
        {
            return assembly.GetName();
        }
        catch
        {
            return new AssemblyName(assembly.FullName);
        }
    }
    /// <summary>
    /// Maps an empty token to null, so a missing token and an empty one are treated alike.
    /// </summary>
    private static Byte[] GetPublicKeyToken(AssemblyName assemblyName)
    {
        Byte[] byteArray = assemblyName.GetPublicKeyToken();
        if (byteArray != null && byteArray.Length == 0)
        {
            byteArray = null;
        }
        return byteArray;
    }
    /// <summary>
    /// Returns true when the frame after index belongs to an assembly whose eight-byte public key
    /// token starts with 183 and ends with 137. It also returns true when any later frame belongs
    /// to this class's own assembly, and returns false once the frames run out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Boolean IsTrustedCaller(StackTrace trace, Int32 index)
    {
        StackFrame stackFrame = trace.GetFrame(index = index + 1);
        Assembly assembly = stackFrame?.GetMethod()?.DeclaringType?.Assembly;
        if (assembly != null)
        {
            AssemblyName assemblyName = GetAssemblyName(assembly);
            Byte[] byteArray = GetPublicKeyToken(assemblyName);
            if (byteArray != null && byteArray.Length == 8 && byteArray[0] == 183 && byteArray[7] == 137)
            {
                return true;
            }
        }
        do
        {
            stackFrame = trace.GetFrame(index = index + 1);
            if (stackFrame == null)
            {
                return false;
            }
            assembly = stackFrame.GetMethod()?.DeclaringType?.Assembly;
        }
        while (!(assembly != null) || !(assembly == typeof(StringDecoder).Assembly));
        return true;
    }
    /// <summary>
    /// Expands an LZ-style stream into target until target is full. A control byte, read before
    /// every eight items, gives one bit per item starting at bit 0: a 0 copies one literal byte,
    /// and a 1 reads a two-byte reference. For the reference bytes 0x0C 0x05, count is (0x0C
    /// &gt;&gt; 2) + 3 = 6 and distance is 0x0C05 &amp; 1023 = 5, so six bytes are copied from five
    /// back, repeating themselves where source and target overlap. A distance reaching before the
    /// start ends decoding, leaving the rest of target zero.
    /// </summary>
    private static void Decompress(Byte[] source, Int32 offset, Byte[] target)
    {
        Int32 written = 0;
        Int32 mask;
        Int32 from;
        Int32 control = 0;
        mask = 128;
        Int32 length = target.Length;
        while (written < length)
        {
            if ((mask = mask << 1) == 256)
            {
                mask = 1;
                control = source[offset++];
            }
            if ((control & mask) != 0)
            {
                Int32 count = (source[offset] >> 2) + 3;
                Int32 distance = (source[offset] << 8 | source[offset + 1]) & 1023;
                offset += 2;
                from = written - distance;
                if (from < 0)
                {
                    return;
                }
                while ((count = count - 1) >= 0 && written < length)
                {
                    target[written++] = target[from++];
                }
            }
            else
            {
                target[written++] = source[offset++];
            }
        }
    }
    private sealed partial class EncodedStreamReader
    {
        /// <summary>
        /// Wraps the resource stream together with a four-byte scratch buffer.
        /// </summary>
        private Stream stream;
        private Byte[] buffer;
        public EncodedStreamReader(Stream stream)
        {
            this.stream = stream;
            buffer = new Byte[4];
        }
    }
}
