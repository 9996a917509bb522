// Stand-in of Unity.Burst (and AOT) for building and testing IndirectRendering off Unity.
// There is no Burst compiler here: jobs run as managed code, so [BurstDiscard] methods run too.
using System;
using System.IO;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class BurstDiscardAttribute : Attribute { }

    public static class BurstRuntime
    {
        /// <summary>
        /// Without a Burst runtime nothing is loaded; reports only whether the library file
        /// exists (false for a missing or empty path).
        /// </summary>
        public static bool LoadAdditionalLibrary(string pathToLibBurstGenerated)
            => !string.IsNullOrEmpty(pathToLibBurstGenerated) && File.Exists(pathToLibBurstGenerated);
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
