/*
 * Describes one language's view of a runtime core: its data types and callable members, each
 * indexed by name without regard to case. WithEmitters returns a copy in which a type or member
 * lacking a C emitter gets a default one, which asks the emission session to emit its generated
 * declaration or function.
 */
namespace RuntimeCore;

public sealed record RuntimeLanguageType(
    string Name,
    string GeneratedCType,
    string? Description = null)
{
    public string? GeneratedCDeclaration { get; init; }

    public Func<RuntimeCoreContext, RuntimeCEmissionSession, string>? EmitC { get; init; }
}

public sealed class RuntimeLanguageBinding(
    string languageId,
    IReadOnlyList<RuntimeLanguageType> types,
    IReadOnlyList<RuntimeLanguageMember> members)
{
    public string LanguageId { get; } = languageId;

    public IReadOnlyList<RuntimeLanguageType> Types { get; } = types ?? throw new ArgumentNullException(nameof(types));

    public IReadOnlyList<RuntimeLanguageMember> Members { get; } = members ?? throw new ArgumentNullException(nameof(members));

    /// <summary>
    /// ToDictionary throws if two types share a name differing only in case.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeLanguageType> DataTypes { get; } = types
        .ToDictionary(
            static type => type.Name,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Overloads sharing a name, ignoring case, are grouped into one method binding.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeMethodBinding> Methods { get; } = members
        .GroupBy(static member => member.Name, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(
            static group => group.Key,
            static group => new RuntimeMethodBinding(group.Key, group.ToArray()),
            StringComparer.OrdinalIgnoreCase);

    public RuntimeLanguageBinding WithEmitters()
    {
        RuntimeLanguageMember[] members = [.. Members.Select(member => member with
        {
            EmitC = member.EmitC ?? (member.GeneratedCName is null
                ? null
                : (context, session) => session.EmitFunction(member.GeneratedCName, context))
        })];

        // Types without a declaration keep a null emitter, so GenerateC skips them.
        RuntimeLanguageType[] types = [.. Types.Select(type => type with
        {
            EmitC = type.EmitC ?? (string.IsNullOrWhiteSpace(type.GeneratedCDeclaration)
                ? null
                : (context, session) => session.EmitType(type, context))
        })];

        return new RuntimeLanguageBinding(LanguageId, types, members);
    }
}
