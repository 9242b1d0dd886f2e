using System;
using System.IO;

// Interfaces and the missing halves of the hidden-string machinery in Iterators.cs. The string
// table (an embedded resource) is not part of the source, so nothing here reads or decodes it:
// every member that would need it reports that the table is not available.

internal interface IIntSequence<T>
{
    IIntCursor<T> GetEnumerator();
}

internal interface IIntCursor<T> : IInitializable
{
    T CurrentValue();
}

internal interface IValueSource
{
    bool HasValue();
}

internal interface IIterationGuard
{
}

internal interface IInitializable
{
    void Initialize();
}

internal static partial class StringResolver
{
    [Flags]
    internal enum ResolveFlags
    {
        None = 0,
        Trusted = 1,
        Untrusted = 2,
        Reflected = 4
    }

    internal static Exception TableNotAvailable()
    {
        return new InvalidOperationException("The string table of this assembly is not available.");
    }

    private sealed partial class ResourceStream
    {
        public short ReadInt16() { throw TableNotAvailable(); }

        public byte[] ReadBytes(int count) { throw TableNotAvailable(); }

        public int ReadInt32() { throw TableNotAvailable(); }

        public Stream GetStream() { throw TableNotAvailable(); }

        public void Close() { stream?.Dispose(); }
    }
}

internal static partial class Iterators
{
    internal sealed partial class AlphaIterator
    {
        public IIntCursor<int> GetEnumerator() { throw StringResolver.TableNotAvailable(); }
        public int CurrentValue() { throw StringResolver.TableNotAvailable(); }
        public bool HasValue() { throw StringResolver.TableNotAvailable(); }
        public void Initialize() { }
    }

    private sealed partial class BetaIterator
    {
        public IIntCursor<int> GetEnumerator() { throw StringResolver.TableNotAvailable(); }
        public int CurrentValue() { throw StringResolver.TableNotAvailable(); }
        public bool HasValue() { throw StringResolver.TableNotAvailable(); }
        public void Initialize() { }
    }

    internal sealed partial class GammaIterator
    {
        public IIntCursor<int> GetEnumerator() { throw StringResolver.TableNotAvailable(); }
        public int CurrentValue() { throw StringResolver.TableNotAvailable(); }
        public bool HasValue() { throw StringResolver.TableNotAvailable(); }
        public void Initialize() { }
    }
}

internal static partial class TokenProvider
{
    private sealed partial class TokenCache
    {
        internal long GetValue() { return ((long)highPart << 32) | (uint)lowPart; }

        internal void SetValue(long value)
        {
            lowPart = (int)value;
            highPart = (int)(value >> 32);
        }
    }

    private sealed partial class ProbeOne
    {
        internal static int GetValue() { throw StringResolver.TableNotAvailable(); }
    }

    private sealed partial class ProbeFive
    {
        internal static int GetValue() { throw StringResolver.TableNotAvailable(); }
    }

    private static class HashMath
    {
        internal static int Combine(int a, int b) { throw StringResolver.TableNotAvailable(); }
        internal static int Mix(int a, int b) { throw StringResolver.TableNotAvailable(); }
        internal static int Multiply(int a, int b) { throw StringResolver.TableNotAvailable(); }
    }
}
