/*
 * Describes one member parameter: its type, and whether it is optional.
 */
namespace RuntimeCore;

public sealed record RuntimeLanguageParameter(
    string Name,
    string Type,
    string Description = null,
    bool Optional = false);
