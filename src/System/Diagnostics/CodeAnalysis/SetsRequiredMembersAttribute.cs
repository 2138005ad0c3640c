using System;

namespace System.Diagnostics.CodeAnalysis;

/// <summary>
/// Indicates that the specified method sets all required members.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor, Inherited = false)]
[ExcludeFromCodeCoverage]
[DebuggerNonUserCode]
internal sealed class SetsRequiredMembersAttribute : Attribute
{
}
