/*
 * Resolves integer keys to strings that are stored encoded in a manifest resource of the executing
 * assembly, and caches the results. StringResolver's static constructor inspects a stack frame to
 * set flags and callerKey. The first ReadString call opens the resource, reads its key header, and
 * combines callerKey, TokenProvider.GetToken and the values of a GammaIterator into a seed that
 * later lookups reuse. Settings and StringJoiner call Resolve for their constants. The iterator
 * classes shown here hold only state fields and constructors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

[SuppressMessage("Microsoft.Security.Cryptography", "CA5350"), SuppressMessage("Microsoft.Security.Cryptography", "CA5351")]
internal static partial class Iterators
{
    internal sealed partial class AlphaIterator : IIntSequence<int>, IIterationGuard, IIntCursor<int>, IInitializable, IValueSource
    {
        private int state;
        private int current;
        private int initialThreadId;
        private int countValue;
        public int Count;
        private int index;
        private int value;
        private IIntCursor<int> source;
        private int item;
        [DebuggerHidden]
        public AlphaIterator(int initialState)
        {
            this.state = initialState;
            this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
        }
    }

    private sealed partial class BetaIterator : IIntSequence<int>, IIterationGuard, IIntCursor<int>, IInitializable, IValueSource
    {
        private int state;
        private int current;
        private int initialThreadId;
        private int value;
        [DebuggerHidden]
        public BetaIterator(int initialState)
        {
            this.state = initialState;
            this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
        }
    }

    internal sealed partial class GammaIterator : IIntSequence<int>, IIterationGuard, IIntCursor<int>, IInitializable, IValueSource
    {
        private int state;
        private int current;
        private int initialThreadId;
        private int countValue;
        /// <summary>
        /// ReadString assigns its running hash here through an object initializer before calling
        /// GetEnumerator.
        /// </summary>
        public int Count;
        private int index;
        private IIntCursor<int> source;
        [DebuggerHidden]
        public GammaIterator(int initialState)
        {
            this.state = initialState;
            this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
        }
    }
}

/// <summary>
/// Each getter resolves its string on the first call and keeps it in a static field, so later calls
/// skip Resolve.
/// </summary>
internal sealed class Settings
{
    public static string firstValue;
    public static string secondValue;
    public Settings()
    {
    }

    [SuppressMessage("Microsoft.Security", "CA2104")]
    public static string GetFirstValue()
    {
        if (firstValue == null)
        {
            firstValue = StringResolver.Resolve(780097747);
        }
        return firstValue;
    }

    [SuppressMessage("Microsoft.Security", "CA2104")]
    public static string GetSecondValue()
    {
        if (secondValue == null)
        {
            secondValue = StringResolver.Resolve(780097736);
        }
        return secondValue;
    }
}

internal sealed class StringJoiner
{
    public StringJoiner()
    {
    }

    public static string Join(List<string> values)
    {
        // Passes skipEmpty as true and an empty quote, so empty values are dropped and the rest
        // are joined unquoted with the resolved separator.
        return StringJoiner.JoinWithSeparator(values, StringResolver.Resolve(780097722));
    }

    public static string JoinWithSeparator(List<string> values, string separator)
    {
        StringBuilder builder = new StringBuilder();
        foreach (string value in values)
        {
            StringJoiner.AppendQuoted(ref builder, value, separator, true, string.Empty);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Appends value wrapped in quote, preceded by separator unless text is still empty. For
    /// example, text "a", value "b", separator "," and quote "'" give "a,'b'". An empty value with
    /// skipEmpty set leaves text unchanged.
    /// </summary>
    public static void AppendQuoted(ref string text, string value, string separator, bool skipEmpty, string quote)
    {
        if (skipEmpty && value.Length == 0)
        {
            return;
        }
        if (text.Length > 0)
        {
            text = text + separator;
        }
        text = text + quote + value + quote;
    }

    /// <summary>
    /// Applies the same rule as the string overload, but appends to the builder in place.
    /// </summary>
    public static void AppendQuoted(ref StringBuilder text, string value, string separator, bool skipEmpty, string quote)
    {
        if (skipEmpty && value.Length == 0)
        {
            return;
        }
        if (text.Length > 0)
        {
            text.Append(separator);
        }
        text.Append(quote + value + quote);
    }
}

[SuppressMessage("Microsoft.Security", "CA2100")]
internal static partial class StringResolver
{
    /// <summary>
    /// Public key token of the executing assembly, or null when there is none. Decoded bytes can be
    /// XORed with it, and it is cleared when the cache fills.
    /// </summary>
    private static byte[] publicKeyToken;
    private static int state;
    /// <summary>
    /// Set by the static constructor from its frame check. It is consumed once as the base of the
    /// seed and then zeroed.
    /// </summary>
    private static int callerKey;
    /// <summary>
    /// Key bytes used by every entry when the resource header gives a nonzero count. Otherwise each
    /// entry finds its own key.
    /// </summary>
    private static byte[] sharedKey;
    private static StringResolver.ResourceStream resource;
    private static StringResolver.ResolveFlags flags;
    /// <summary>
    /// Seed derived on the first read and reused by every later lookup until the resource is
    /// reopened.
    /// </summary>
    private static int seed;
    private static Dictionary<int, string> cache;
    /// <summary>
    /// Per-entry key length read from the header when there is no shared key. The value -1 makes
    /// each entry read its own length.
    /// </summary>
    private static short keyLength;

    /// <summary>
    /// Runs once before first use. It takes the frame two levels above, falling back to frame 1 of
    /// a full trace when that frame is missing. It then folds a different constant into key
    /// depending on the frame's declaring type: RuntimeMethodHandle, null (split further by
    /// IsTrustedFrame), or any other type. The matching ResolveFlags bit is set. The result is
    /// added to callerKey, so a different frame outcome leads to a different seed in ReadString.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static StringResolver()
    {
        int key;
        int mask = 1391786554;
        int depth;
        int mix = 964822819 ^ mask;
        cache = new Dictionary<int, string>(-1100220865 - mask ^ mix);
        depth = 2;
        StackFrame frame;
        StackTrace trace = new StackTrace(depth, false);
        depth -= 2;
        frame = trace.GetFrame(depth);
        int frameIndex = depth;
        if (frame == null)
        {
            trace = new StackTrace();
            frameIndex = 1;
            frame = trace.GetFrame(frameIndex);
        }
        key = -~~-(-~-~~((1888795970 ^ mask) - mix)) ^ -~-~-~~-~-~(-725377219 - mask + mix);
        MethodBase method = frame != null ? frame.GetMethod() : null;
        if (frame != null)
        {
            key ^= -~-~-~~-(-~~(859570913 + mask ^ mix));
        }
        Type declaringType = method != null ? method.DeclaringType : null;
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            flags |= StringResolver.ResolveFlags.Reflected;
            key ^= -411172792 - mask + mix + depth;
        }
        else
        {
            if (declaringType == null)
            {
                if (StringResolver.IsTrustedFrame(trace, frameIndex))
                {
                    flags = StringResolver.ResolveFlags.Trusted | flags;
                    key ^= -~~-~-~-~(-964844230 ^ mask ^ mix) - depth;
                }
                else
                {
                    flags = StringResolver.ResolveFlags.Untrusted | flags;
                    key ^= -~~-~-(-~-~~(-411210645 - mask + mix));
                }
            }
            else
            {
                flags = StringResolver.ResolveFlags.Trusted | flags;
                key ^= -~~-~-~-~(mask ^ -964844230 ^ mix) - depth;
            }
        }
        callerKey += key;
    }

    /// <summary>
    /// Returns the cached string when present; otherwise decodes it under the same lock. This way
    /// only one thread moves the shared resource stream's position at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string Resolve(int key)
    {
        Dictionary<int, string> cacheLock = cache;
        lock (cacheLock)
        {
            string cached;
            if (cache.TryGetValue(key, out cached))
            {
                return cached;
            }
            return StringResolver.ReadString(key, true);
        }
    }

    /// <summary>
    /// Decodes one entry. On the first call it opens the resource and derives the seed. Each call
    /// then seeks to a position computed from key and seed, reads the entry key and a flagged
    /// length, undoes the byte mixing, and converts the bytes to a string, caching it unless the
    /// entry forbids that. The loop repeats only when an entry redirects to another key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202")]
    private static string ReadString(int key, bool addToCache)
    {
        int salt = 1571305446;
        int mix = 1169389360 ^ salt;
        int seedValue, work, length;
        string result = null;
        bool redirected = false;
        while (true)
        {
            // After a redirect, the new key may already be cached, which ends the lookup without
            // touching the stream.
            if (redirected && cache.TryGetValue(key, out result))
            {
                return result;
            }
            StringBuilder builder;
            // This setup branch runs again whenever resource has been reset to null after the
            // cache filled, with callerKey by then zero.
            if (resource == null)
            {
                Assembly executing = Assembly.GetExecutingAssembly();
                state |= 1977355070 - salt - mix;
                builder = new StringBuilder();
                work = (1514268884 ^ salt) + mix;
                // The resource name is built two characters per int, taking the high or low 16
                // bits first as each line shows.
                builder.Append((char)(work >> 16)).Append((char)work);
                work = salt + -629790471 ^ mix;
                builder.Append((char)(work >> 16)).Append((char)work);
                work = (salt ^ 1703565113) - mix;
                builder.Append((char)work).Append((char)(work >> 16));
                work = 1703876368 - salt + mix;
                builder.Append((char)work).Append((char)(work >> 16));
                work = -630642448 + salt ^ mix;
                builder.Append((char)work).Append((char)(work >> 16));
                Stream stream = executing.GetManifestResourceStream(builder.ToString());
                int skip = 2;
                // Repeats the static constructor's frame check, this time feeding state instead of
                // a key.
                StackTrace trace = new StackTrace(skip, false);
                state ^= 1166872662 - salt + mix | skip;
                skip -= 2;
                StackFrame frame = trace.GetFrame(skip);
                int frameIndex = skip;
                if (frame == null)
                {
                    trace = new StackTrace();
                    frameIndex = 1;
                    frame = trace.GetFrame(frameIndex);
                }
                MethodBase method = frame != null ? frame.GetMethod() : null;
                state ^= skip + (-1166866320 + salt ^ mix);
                Type declaringType = method != null ? method.DeclaringType : null;
                if (frame == null)
                {
                    state ^= 1975964015 - salt - mix;
                }
                bool untrusted = declaringType == typeof(RuntimeMethodHandle);
                state ^= (salt ^ -1169389524) + mix;
                if (!untrusted)
                {
                    untrusted = declaringType == null;
                    if (untrusted)
                    {
                        if (StringResolver.IsTrustedFrame(trace, frameIndex))
                        {
                            untrusted = false;
                        }
                        else
                        {
                            state ^= 1975963983 - salt - mix;
                        }
                    }
                }
                // trace is non-null at this point, so this flips the 32 bit of state exactly when
                // the frame check came out negative.
                if (untrusted == (trace != null))
                {
                    state = 32 ^ state;
                }
                state ^= salt + -1975738198 + mix | 1 + skip;
                resource = new StringResolver.ResourceStream(stream);
                // A zero count means there is no shared key, and the next header word is read as
                // keyLength instead.
                short keyCount = (short)(resource.ReadInt16() ^ (short)~-(-~~-(-~~-~(1166880823 - salt ^ mix))));
                if (keyCount == 0)
                {
                    keyLength = (short)(resource.ReadInt16() ^ (short)~-(-~~-~-~-~((salt ^ -1169372700) + mix)));
                }
                else
                {
                    sharedKey = resource.ReadBytes(keyCount);
                }
                AssemblyName assemblyName = StringResolver.GetAssemblyName(executing);
                publicKeyToken = StringResolver.GetPublicKeyToken(assemblyName);
                // The seed starts from callerKey, which is then zeroed so it contributes only
                // once.
                seedValue = callerKey;
                seedValue ^= salt + 118328765 - mix;
                callerKey = 0;
                // GetToken returns 0 unless its own caller checks pass, so the seed also depends
                // on how this code was reached.
                long token = TokenProvider.GetToken();
                seedValue ^= (int)(uint)token;
                seedValue ^= 1679508151 - salt ^ mix;
                seedValue ^= salt + -415162258 - mix;
                int step = 1975744649 - salt ^ mix;
                int hash = seedValue;
                // The GammaIterator's values are folded into hash with a shrinking step.
                // Initialize is called in finally even when the loop throws.
                IIntCursor<int> cursor = ((IIntSequence<int>)new Iterators.GammaIterator(salt + -1975744702 | mix)
                {
                    Count = hash
                }).GetEnumerator();
                try
                {
                    while (((IValueSource)cursor).HasValue())
                    {
                        int value = cursor.CurrentValue();
                        hash ^= value - step;
                        step -= hash + 3 >> 8;
                    }
                }
                finally
                {
                    if (cursor != null)
                    {
                        cursor.Initialize();
                    }
                }
                int scrambled = 2128696860 - salt + mix + hash ^ (81396741 ^ salt ^ mix);
                seedValue ^= (salt ^ 1166941678) - mix + ~-(-~-~~-~-~(-1975745008 + salt + mix));
                int product = (1166871485 - salt + mix) * scrambled % (-1139550891 + salt ^ mix);
                seedValue ^= -~~-(-~-~~((2093705667 ^ salt) - mix));
                seedValue = product + seedValue;
                state = state & (1972172682 - salt ^ mix) ^ -1166859404 + salt - mix;
                seed = seedValue;
                if (((int)flags & -~~-(-~-~~-~(1166866188 - salt ^ mix))) == 0)
                {
                    state = -1975700738 + salt + mix;
                }
            }
            else
            {
                seedValue = seed;
            }
            // One particular state value short-circuits the lookup and returns a fixed
            // three-character string instead of the entry.
            if (state == (1169415030 ^ salt) - mix)
            {
                char[] marker = new char[3];
                marker[0] = (char)(salt + -1166866264 ^ mix);
                marker[1] = '0';
                marker[2] = (char)((salt ^ 1169389256) - mix);
                result = new string(marker);
                return result;
            }
            // The key, mixed with seedValue and constants, gives the entry's byte offset in the
            // resource.
            int position = key ^ -1614944050 - salt + mix ^ seedValue;
            position ^= (salt ^ -635093682) - mix;
            resource.GetStream().Position = position;
            byte[] entryKey;
            // The key comes from the shared key if present, else from a fixed or per-entry length
            // followed by key bytes. Each per-entry key byte i is XORed with seed byte i mod 4
            // (bits 0-7, 8-15, 16-23, 24-31).
            if (sharedKey != null)
            {
                entryKey = sharedKey;
            }
            else
            {
                short entryKeyLength;
                if (keyLength == -1)
                {
                    entryKeyLength = (short)(resource.ReadInt16() ^ 1166864308 - salt + mix ^ position);
                }
                else
                {
                    entryKeyLength = keyLength;
                }
                if (entryKeyLength == 0)
                {
                    entryKey = null;
                }
                else
                {
                    entryKey = resource.ReadBytes(entryKeyLength);
                    for (int i = 0; i != entryKey.Length; i = 1 + i)
                    {
                        entryKey[i] ^= (byte)(seed >> ((3 & i) << 3));
                    }
                }
            }
            // The stored length word is unmasked with position and seed. One value marks a
            // redirect; otherwise its high bits carry flags.
            length = resource.ReadInt32() ^ position ^ -~-~~-~-~-~((salt ^ -233334012) - mix) ^ seedValue;
            if (length == (-1975744702 + salt | mix))
            {
                // Redirect: the next four bytes, reordered and XORed with a seed-derived value,
                // form the new key, and the loop restarts with it.
                byte[] target = resource.ReadBytes(4);
                key = 770237634 ^ salt ^ mix ^ seedValue;
                key = (target[2] | target[3] << 16 | target[0] << 8 | target[1] << 24) ^ -key;
                redirected = true;
                continue;
            }
            // Three bits of the length mark ANSI text, a compressed payload, and no caching. The
            // mask below strips them, leaving the byte count.
            bool isAnsi = (length & salt + -93124368 - mix) != 0;
            bool isCompressed = (length & (-1782351684 - salt ^ mix)) != 0;
            bool noCache = (length & (salt ^ 978094284) + mix) != 0;
            length &= -898430737 + salt - mix;
            byte[] data = resource.ReadBytes(length);
            byte[] entry = entryKey;
            byte keyByte = entry[1];
            int dataLength = data.Length;
            // Each byte is XORed with the key's second byte, with the previous encoded byte plus
            // 3, and with one pad byte. The starting previous value is taken from the data length
            // and that key byte.
            byte previous = (byte)(11 + dataLength ^ 7 + keyByte);
            uint generator = (entry[0] | (uint)entry[2] << 8) + ((uint)previous << 3);
            int index = 0;
            ushort pad = 0;
            while (index < dataLength)
            {
                // A linear congruential step produces new 32 bits every second byte. Its upper 16
                // bits form the pad: the low byte serves the even index and the high byte the
                // following odd one.
                if ((1 & index) == 0)
                {
                    generator = generator * (uint)((-1170197311 ^ salt) + mix) + (uint)(salt + -1164597713 ^ mix);
                    pad = (ushort)(generator >> 16);
                }
                byte padByte = (byte)pad;
                pad >>= 8;
                byte current = data[index];
                data[index] = (byte)(current ^ keyByte ^ previous + 3 ^ padByte);
                index++;
                // previous holds the encoded byte, not the decoded one, because current was read
                // before the overwrite.
                previous = current;
            }
            byte[] decoded = data;
            // When this holds, byte i is also XORed with token byte i mod 8, rotated left by 3
            // bits.
            if (publicKeyToken != null != !(state == 1977352514 - salt - mix))
            {
                for (int i = 0; i < length; i = 1 + i)
                {
                    byte tokenByte = publicKeyToken[i & 7];
                    tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
                    decoded[i] = (byte)(decoded[i] ^ tokenByte);
                }
            }
            int check = state - 12;
            int outputLength;
            byte[] output;
            if (!isCompressed)
            {
                outputLength = length;
                output = decoded;
            }
            else
            {
                // A compressed payload starts with a four-byte output length in byte order 1, 0,
                // 3, 2 (high to low), and Decompress begins at offset 4.
                outputLength = decoded[2] | decoded[0] << 16 | decoded[3] << 8 | decoded[1] << 24;
                output = new byte[outputLength];
                StringResolver.Decompress(decoded, 4, output);
            }
            // ANSI entries map each byte to the char with the same code; other entries are decoded
            // as UTF-16 little-endian.
            if (isAnsi && check == (1168899914 ^ salt ^ mix))
            {
                char[] chars = new char[outputLength];
                for (int i = 0; i < outputLength; i = 1 + i)
                {
                    chars[i] = (char)output[i];
                }
                result = new string(chars);
            }
            else
            {
                result = Encoding.Unicode.GetString(output, 0, output.Length);
            }
            check += 1975744827 - salt - mix + (3 & check) << 5;
            // When the adjusted state differs from the expected value, the text is replaced by a
            // number formatted with a one-character format string.
            if (check != (salt + -1168400282 ^ mix))
            {
                int number = key + length ^ 1976681268 - salt - mix ^ check & (salt ^ -1169361967) + mix;
                builder = new StringBuilder();
                work = salt + -1166866104 - mix;
                builder.Append((char)(byte)work);
                result = number.ToString(builder.ToString());
            }
            // Cached strings are interned. Once the cache reaches a set count, the stream and keys
            // are released, and later misses reopen them through the setup branch.
            if (!noCache & addToCache)
            {
                result = string.Intern(result);
                StringResolver.cache[key] = result;
                if (StringResolver.cache.Count == 1166866476 - salt + mix)
                {
                    StringResolver.resource.Close();
                    StringResolver.resource = null;
                    StringResolver.sharedKey = null;
                    StringResolver.publicKeyToken = null;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Falls back to parsing FullName when GetName throws.
    /// </summary>
    [SuppressMessage("Microsoft.Security", "CA2103")]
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
    /// Turns an empty token into null, so callers test a single case.
    /// </summary>
    [SuppressMessage("Microsoft.Security", "CA2103")]
    private static byte[] GetPublicKeyToken(AssemblyName name)
    {
        byte[] token = name.GetPublicKeyToken();
        if (token != null && token.Length == 0)
        {
            token = null;
        }
        return token;
    }

    /// <summary>
    /// Inspects the frame one beyond frameIndex. It returns true only when that method's assembly
    /// has an 8-byte public key token with the given first and last bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedFrame(StackTrace trace, int frameIndex)
    {
        StackFrame frame = trace.GetFrame(frameIndex + 1);
        Assembly owner = frame == null ? null : frame.GetMethod()?.DeclaringType?.Assembly;
        if (owner != null)
        {
            AssemblyName name = StringResolver.GetAssemblyName(owner);
            byte[] token = StringResolver.GetPublicKeyToken(name);
            if (token != null && token.Length == 8)
            {
                if (token[0] == 183)
                {
                    if (token[7] == 137)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Expands an LZ-style stream. A flag byte precedes each group of eight items, read from the
    /// least significant bit. A clear bit copies one literal byte. A set bit reads two bytes giving
    /// a length of (first &gt;&gt; 2) + 3 and a 10-bit distance back into target; for example,
    /// 0x08, 0x05 gives length 5 and distance 5. A distance reaching before the output start stops
    /// decoding, leaving the rest zero.
    /// </summary>
    private static void Decompress(byte[] source, int offset, byte[] target)
    {
        int written = 0;
        int bit, from;
        int flagByte = 0;
        bit = 128;
        int total = target.Length;
        while (written < total)
        {
            if ((bit = bit << 1) == 256)
            {
                bit = 1;
                flagByte = source[offset++];
            }
            if ((flagByte & bit) != 0)
            {
                int count = (source[offset] >> 2) + 3;
                int distance = (source[offset] << 8 | source[offset + 1]) & 1023;
                offset += 2;
                from = written - distance;
                if (from < 0)
                {
                    return;
                }
                // Copying byte by byte lets a distance smaller than the count repeat a pattern.
                while (--count >= 0 && written < total)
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

    private sealed partial class ResourceStream
    {
        private Stream stream;
        private byte[] buffer;

        public ResourceStream(Stream source)
        {
            this.stream = source;
            this.buffer = new byte[4];
        }
    }
}
