namespace RuntimeCore;

public interface IRuntimeCore
{
    /// <summary>
    /// Gets the stable metadata for the runtime core.
    /// </summary>
    RuntimeCoreDefinition Definition { get; }

    /// <summary>
    /// Gets the factories for the language bindings of the runtime core.
    /// </summary>
    IReadOnlyDictionary<string, Func<RuntimeLanguageBinding>> LanguageBindings { get; }

    /// <summary>
    /// Gets the manual for a language.
    /// </summary>
    string GetManual(string language) => RuntimeCoreManualBuilder.GetManual(this, language);

    /// <summary>
    /// Gets the example for a language.
    /// </summary>
    string GetExample(string language) => RuntimeCoreManualBuilder.GetExample(this, language);

    /// <summary>
    /// Gets the C source template for this core.
    /// </summary>
    string GetSourceTemplate(RuntimeCoreContext context) => string.Empty;

    /// <summary>
    /// Gets the named C templates that can be included by this core.
    /// </summary>
    IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? GetCFeatureDefinitions(RuntimeCoreContext context) => null;

    /// <summary>
    /// Throws when the core has no binding for languageId. Data types are emitted only when their
    /// name is in usedFeatureNames, while every method binding is visited and receives the set to
    /// filter its own output.
    /// </summary>
    string GenerateC(RuntimeCoreContext context, string languageId, IReadOnlySet<string> usedFeatureNames)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(languageId);
        ArgumentNullException.ThrowIfNull(usedFeatureNames);

        if (!LanguageBindings.TryGetValue(languageId, out var bindingFactory))
            throw new InvalidOperationException($"Runtime core '{Definition.Id}' does not support language '{languageId}'.");

        // Default emitters are filled in first, so types with a C declaration and members with a C
        // name are emitted even without an explicit EmitC.
        var binding = bindingFactory().WithEmitters();
        var session = new RuntimeCEmissionSession(GetSourceTemplate, GetCFeatureDefinitions(context));

        foreach (RuntimeLanguageType type in binding.DataTypes.Values)
        {
            // Matching follows the comparer of usedFeatureNames, not the case-insensitive
            // DataTypes key.
            if (!usedFeatureNames.Contains(type.Name))
                continue;

            // The returned string is discarded; output accumulates in the session.
            type.EmitC?.Invoke(context, session);
        }

        foreach (RuntimeMethodBinding method in binding.Methods.Values)
        {
            method.EmitC(context, session, usedFeatureNames);
        }

        return session.GenerateSource(context);
    }
}
