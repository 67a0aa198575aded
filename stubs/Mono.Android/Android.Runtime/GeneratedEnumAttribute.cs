// Stands in for Android.Runtime.GeneratedEnumAttribute (Mono.Android): marks a parameter that
// Java passes as an int.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
