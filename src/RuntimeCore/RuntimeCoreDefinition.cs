namespace RuntimeCore;

/// <summary>
/// Optional lists stay null when not given. LanguageBindings starts as an empty map whose
/// language-id lookups ignore case, unless init replaces it.
/// </summary>
public sealed record RuntimeCoreDefinition(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<string> ApiFunctions,
    bool RequiresGraphics = false,
    bool RequiresSqliteAmalgamation = false,
    IReadOnlyList<string>? SupportedLanguageIds = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? ApiFunctionsByLanguage = null,
    bool RequiresSdl2 = false)
{
    /// <summary>
    /// Gets all callable runtime members and their type contracts, grouped by language.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeLanguageBinding> LanguageBindings { get; init; } =
        new Dictionary<string, RuntimeLanguageBinding>(StringComparer.OrdinalIgnoreCase);
}
