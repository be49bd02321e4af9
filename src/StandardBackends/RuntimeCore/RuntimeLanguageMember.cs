/*
 * Describes one language member and the delegate that emits its C code.
 */
using System;
using System.Collections.Generic;

namespace RuntimeCore;

public sealed record RuntimeLanguageMember(
    RuntimeLanguageMemberKind Kind,
    string Name,
    IReadOnlyList<RuntimeLanguageParameter> Parameters,
    string ReturnType = null,
    string Description = null,
    string GeneratedCName = null)
{
    /// <summary>
    /// May be null, in which case the method binding adds no code for this overload.
    /// </summary>
    public Func<RuntimeCoreContext, RuntimeCEmissionSession, string> EmitC { get; init; }
}
