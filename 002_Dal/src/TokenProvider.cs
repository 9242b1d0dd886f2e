/*
 * Computes a 64-bit value from this assembly's identity and caches it. The public key token, the
 * UTF-16 bytes of the assembly name, the TokenProvider metadata token and a ProbeOne value are
 * hashed, and the result is XORed with a constant. GetToken returns 0 unless the calling assembly
 * is this one and the frame three levels up belongs to a type of this assembly. SeedCalculator
 * combines the metadata tokens of several nested classes through HashMath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class TokenProvider
{
    private static TokenProvider.TokenCache cache = new TokenProvider.TokenCache();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long GetToken()
    {
        // Both checks run before the lock, so a caller from another assembly gets 0 without
        // touching the cache.
        if (Assembly.GetCallingAssembly() != typeof(TokenProvider).Assembly || !TokenProvider.IsTrustedCaller())
        {
            return 0;
        }
        ulong hash;
        List<byte> bytes;
        long token;
        byte[] publicKey;
        int i, typeToken, probeValue;
        AssemblyName name;
        Assembly assembly;
        int count;
        TokenProvider.TokenCache cacheLock = TokenProvider.cache;
        // The lock makes the first computation happen once; a cached 0 means the value is not yet
        // computed.
        lock (cacheLock)
        {
            token = TokenProvider.cache.GetValue();
            if (token == 0)
            {
                assembly = Assembly.GetExecutingAssembly();
                bytes = new List<byte>();
                try
                {
                    name = assembly.GetName();
                }
                catch
                {
                    name = new AssemblyName(assembly.FullName);
                }
                publicKey = name.GetPublicKeyToken();
                if (publicKey != null && publicKey.Length == 0)
                {
                    publicKey = null;
                }
                if (publicKey != null)
                {
                    bytes.AddRange(publicKey);
                }
                bytes.AddRange(Encoding.Unicode.GetBytes(name.Name));
                typeToken = TokenProvider.GetMetadataToken(typeof(TokenProvider));
                probeValue = TokenProvider.ProbeOne.GetValue();
                // The metadata token and the probe value are interleaved byte by byte in a fixed
                // order.
                bytes.Add((byte)(typeToken >> 16));
                bytes.Add((byte)(probeValue >> 24));
                bytes.Add((byte)(typeToken >> 8));
                bytes.Add((byte)probeValue);
                bytes.Add((byte)typeToken);
                bytes.Add((byte)(probeValue >> 8));
                bytes.Add((byte)(typeToken >> 24));
                bytes.Add((byte)(probeValue >> 16));
                count = bytes.Count;
                hash = 0;
                // Each byte is added and mixed with two shift steps, and its list entry is zeroed
                // after use. A final round of three shift steps spreads the bits.
                for (i = 0; i != count; i++)
                {
                    hash += bytes[i];
                    hash += hash << 20;
                    hash ^= hash >> 12;
                    bytes[i] = (byte)0;
                }
                hash += hash << 6;
                hash ^= hash >> 22;
                hash += hash << 30;
                token = (long)hash;
                token ^= -6274228941522504477;
                TokenProvider.cache.SetValue(token);
            }
            return token;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller()
    {
        if (!TokenProvider.CheckCallerFrame())
        {
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CheckCallerFrame()
    {
        StackTrace trace = new StackTrace();
        // Frame 3 of a trace taken here is the caller of GetToken: this method, IsTrustedCaller
        // and GetToken fill frames 0 to 2, as long as none is inlined.
        StackFrame frame = trace.GetFrame(3);
        MethodBase method = frame == null ? null : frame.GetMethod();
        Type declaringType = method == null ? null : method.DeclaringType;
        // The check fails for a RuntimeMethodHandle frame, for a frame with no declaring type, and
        // for any type from another assembly.
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            return false;
        }
        if (declaringType == null)
        {
            return false;
        }
        if (declaringType.Assembly != typeof(TokenProvider).Assembly)
        {
            return false;
        }
        return true;
    }

    private static int GetMetadataToken(Type type)
    {
        return type.MetadataToken;
    }

    private sealed partial class TokenCache
    {
        /// <summary>
        /// The 64-bit value is kept as two int halves. The constructor starts it at 0, which
        /// GetToken treats as not yet computed.
        /// </summary>
        private int lowPart;
        private int highPart;

        internal TokenCache()
        {
            this.SetValue(0L);
        }
    }

    private sealed class SeedCalculator
    {
        public SeedCalculator()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeed()
        {
            // Combines the metadata tokens of SeedCalculator, ProbeFive, ProbeOne and ProbeThree
            // with ProbeFive.GetValue through HashMath, so the result changes whenever any of
            // those tokens changes.
            return TokenProvider.HashMath.Combine(TokenProvider.GetMetadataToken(typeof(TokenProvider.SeedCalculator)), TokenProvider.HashMath.Mix(TokenProvider.HashMath.Multiply(TokenProvider.GetMetadataToken(typeof(TokenProvider.ProbeFive)), TokenProvider.GetMetadataToken(typeof(TokenProvider.ProbeOne))), TokenProvider.HashMath.Mix(TokenProvider.GetMetadataToken(typeof(TokenProvider.ProbeThree)) ^ ~unchecked(-(-~~-~-~1403570191)), TokenProvider.ProbeFive.GetValue())));
        }
    }

    private sealed partial class ProbeOne
    {
        public ProbeOne()
        {
        }
    }

    private sealed class ProbeTwo
    {
        public ProbeTwo()
        {
        }
    }

    private sealed class ProbeThree
    {
        public ProbeThree()
        {
        }
    }

    private sealed class ProbeFour
    {
        public ProbeFour()
        {
        }
    }

    private sealed partial class ProbeFive
    {
        public ProbeFive()
        {
        }
    }
}
