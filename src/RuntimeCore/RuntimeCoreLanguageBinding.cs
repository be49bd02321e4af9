/*
 * Pairs a language binding with its runtime core and language identifiers.
 */
namespace RuntimeCore;

public sealed record RuntimeCoreLanguageBinding(
    string RuntimeCoreId,
    string LanguageId,
    RuntimeLanguageBinding Binding);
