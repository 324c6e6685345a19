using System;
using System.Collections.Concurrent;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The strings resource that StringDecoder reads is not part of the source: a test gives each id
// that its path passes through a value of its own, never a guess of the hidden text.
internal static class HiddenStrings
{
    internal static void Set(Int32 id, String value)
    {
        FieldInfo field = typeof(StringDecoder).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static);
        ((ConcurrentDictionary<Int32, String>)field.GetValue(null))[id] = value;
    }

    internal static void SetOwnDigits(params Int32[] ids)
    {
        foreach (Int32 id in ids)
        {
            Set(id, id.ToString());
        }
    }
}
