using System.Collections.Generic;

namespace RuntimeCore;

/// <summary>
/// A semantic description of one generated-C runtime capability.
/// </summary>
public sealed record RuntimeCFeatureDefinition(
    string Name,
    string Code,
    IReadOnlyList<string> Dependencies = null,
    IReadOnlyList<string> PreprocessorDirectives = null,
    IReadOnlyList<string> Includes = null,
    IReadOnlyList<string> GlobalDeclarations = null,
    IReadOnlyList<string> TypeDeclarations = null);
