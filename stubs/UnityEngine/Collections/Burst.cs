// Stand-in for the engine's API: the burst-compiler attributes (BurstCompile, BurstDiscard), inert; the marked code
// runs as plain managed code.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public bool CompileSynchronously { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BurstDiscardAttribute : Attribute { }
}
