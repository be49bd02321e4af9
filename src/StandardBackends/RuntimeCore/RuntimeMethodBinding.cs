using System;
using System.Collections.Generic;
using System.Linq;

namespace RuntimeCore;

/// <summary>
/// A language surface, not a wrapper around one standard-backend feature: all
/// source overloads for its method name.
/// </summary>
public sealed class RuntimeMethodBinding
{
    public RuntimeMethodBinding(
        string name,
        IReadOnlyList<RuntimeLanguageMember> overloads)
    {
        Name = name;
        Overloads = overloads;
    }

    public string Name { get; }
    public IReadOnlyList<RuntimeLanguageMember> Overloads { get; }

    /// <summary>
    /// Taken from the first overload with a non-blank description; null if none has one.
    /// </summary>
    public string Description => Overloads
        .Select(member => member.Description)
        .FirstOrDefault(description => !string.IsNullOrWhiteSpace(description));

    /// <summary>
    /// With several overloads no single signature applies, so Parameters is empty and ReturnType
    /// and GeneratedCName are null.
    /// </summary>
    public IReadOnlyList<RuntimeLanguageParameter> Parameters =>
        Overloads.Count == 1 ? Overloads[0].Parameters : Array.Empty<RuntimeLanguageParameter>();

    public string ReturnType => Overloads.Count == 1 ? Overloads[0].ReturnType : null;

    public string GeneratedCName => Overloads.Count == 1 ? Overloads[0].GeneratedCName : null;

    public string EmitC(
        RuntimeCoreContext context,
        RuntimeCEmissionSession session,
        IReadOnlySet<string> usedFeatureNames)
    {
        List<string> segments = new();
        foreach (RuntimeLanguageMember member in Overloads)
        {
            string featureName = member.GeneratedCName;
            // Overloads without a GeneratedCName, or whose name is absent from usedFeatureNames,
            // contribute no code.
            if (featureName == null || !usedFeatureNames.Contains(featureName))
            {
                continue;
            }

            string code = member.EmitC?.Invoke(context, session);
            // Null or whitespace-only output is dropped so it adds no blank segments.
            if (!string.IsNullOrWhiteSpace(code))
            {
                segments.Add(code);
            }
        }

        // A concrete-overload emitter may be installed by as many language
        // objects as share its helper name. Generate the helper exactly once
        // while retaining each compatible surface's separate metadata.
        return string.Join(
            Environment.NewLine,
            segments.Distinct(StringComparer.Ordinal));
    }
}
