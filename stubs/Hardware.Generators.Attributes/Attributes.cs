// Stand-in for the Hardware.Generators.Attributes library: the two marker attributes that ask a
// source generator for synchronous twins of async members. No generator runs here and nothing
// calls a generated method.
using System;

namespace Hardware.Generators.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class GenerateSyncMethodsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GenerateSyncMethodAttribute : Attribute
    {
    }
}
