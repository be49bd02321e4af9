/*
 * Provides fixture cores for the tests. `TestCore` pairs a definition with fixed bindings and an
 * optional template or C feature map, ignoring the context it is passed. `Text` builds a
 * template-based core for C and BASIC, and `Io` builds a C core from feature definitions. `Core`
 * builds a one-function pascal graphics core that depends on text, and its optional arguments let
 * tests swap in broken pieces.
 */
using RuntimeCore;

namespace RuntimeCore.Tests;

/// <summary>A runtime core as a caller hands it in; its manuals and examples are this assembly's resources.</summary>
internal sealed class TestCore(RuntimeCoreDefinition definition, params (string Key, RuntimeLanguageBinding Binding)[] bindings)
    : IRuntimeCore
{
    public RuntimeCoreDefinition Definition { get; } = definition;

    /// <summary>
    /// Each factory returns the same captured binding instance. Keys are case-insensitive, so two
    /// pairs that differ only by case make `ToDictionary` throw before any composer sees them.
    /// </summary>
    public IReadOnlyDictionary<string, Func<RuntimeLanguageBinding>> LanguageBindings { get; } = bindings.ToDictionary(
        pair => pair.Key, pair => (Func<RuntimeLanguageBinding>)(() => pair.Binding), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stays empty unless set, so only `Text` carries a template.
    /// </summary>
    public string Template { get; init; } = string.Empty;

    /// <summary>
    /// Left null in `Text`, so its C comes from the template instead.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? Features { get; init; }

    public string GetSourceTemplate(RuntimeCoreContext context) => Template;

    public IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? GetCFeatureDefinitions(RuntimeCoreContext context) => Features;
}

internal static class TestCores
{
    /// <summary>
    /// Its language resolves to "c" when not set, as the build plan test shows.
    /// </summary>
    public static readonly RuntimeCoreContext Linux = new("Linux");

    /// <summary>
    /// Every member takes one `Str` parameter named s. Functions return int and procedures return
    /// nothing.
    /// </summary>
    public static RuntimeLanguageMember Member(
        string name, string cName, RuntimeLanguageMemberKind kind = RuntimeLanguageMemberKind.Function, string? description = null) =>
        new(kind, name, [new RuntimeLanguageParameter("s", "Str")], kind == RuntimeLanguageMemberKind.Function ? "int" : null,
            description, cName);

    /// <summary>
    /// This declaration is emitted when "Str" is among the used names.
    /// </summary>
    public static readonly RuntimeLanguageType Str = new("Str", "rt_str", "A string. Stored as a C char pointer.")
    {
        GeneratedCDeclaration = "typedef const char *rt_str;"
    };

    /// <summary>The core with a C source template, in C and BASIC.</summary>
    public static TestCore Text(string id = "text") => new(
        new RuntimeCoreDefinition(id, "Text", "Handles text. Uses generated C helpers.", [],
            ["rt_print", "rt_len", "rt_brace", "rt_missing"],
            SupportedLanguageIds: ["c", "basic"],
            ApiFunctionsByLanguage: new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["c"] = ["rt_print", "rt_len", "rt_brace", "rt_missing"],
                ["basic"] = ["rt_print", "rt_len"]
            }),
        ("c", new RuntimeLanguageBinding("c", [Str],
        [
            Member("print", "rt_print", RuntimeLanguageMemberKind.Procedure, "Prints a line."),
            Member("len", "rt_len"),
            Member("brace", "rt_brace"),
            Member("missing", "rt_missing")
        ])),
        ("basic", new RuntimeLanguageBinding("basic", [Str],
            [Member("PRINT", "rt_print", RuntimeLanguageMemberKind.Procedure), Member("rt_len", "rt_len")])))
    {
        // The template includes a forward declaration, a brace inside a comment, an unlisted
        // `rt_unused`, and no `rt_missing`, so requesting `rt_missing` fails.
        Template = """
            #ifndef _WIN32
            #define _POSIX_C_SOURCE 200809L
            #endif
            #include <stdio.h>
            #include <string.h>

            static int rt_len(const char *s);

            static const char *rt_brace(void)
            {
                /* } */
                return "}";
            }

            static int rt_len(const char *s)
            {
                return (int)strlen(s);
            }

            static void rt_print(const char *s)
            {
                printf("%d:%s\n", rt_len(s), s);
            }

            static void rt_unused(void)
            {
            }
            """
    };

    /// <summary>The core with C feature definitions.</summary>
    public static TestCore Io(IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? features = null) => new(
        new RuntimeCoreDefinition("io", "IO", "Writes output.", [], ["io_write", "io_unused"], SupportedLanguageIds: ["c"]),
        ("c", new RuntimeLanguageBinding("c", [],
            [Member("write", "io_write", RuntimeLanguageMemberKind.Procedure), Member("unused", "io_unused")])))
    {
        // Passing `features` replaces the whole map. In the default, `io_write` depends on
        // `io_buffer` and both repeat `IO_SIZE` and stdio, which the output must list only once.
        Features = features ?? new Dictionary<string, RuntimeCFeatureDefinition>
        {
            ["io_buffer"] = new("io_buffer", "static char io_buffer_data[IO_SIZE];",
                PreprocessorDirectives: ["#define IO_SIZE 64"], Includes: ["#include <stdio.h>"]),
            ["io_write"] = new("io_write", "static void io_write(const char *s) { io_count++; snprintf(io_buffer_data, IO_SIZE, \"%s\", s); }",
                Dependencies: ["io_buffer"], PreprocessorDirectives: ["#define IO_SIZE 64"],
                Includes: ["#include <stdio.h>", "#include <string.h>"], GlobalDeclarations: ["static int io_count;"],
                TypeDeclarations: ["typedef struct io_state { int open; } io_state;"]),
            ["io_unused"] = new("io_unused", "static void io_unused(void) { }", Includes: ["#include <stdlib.h>"])
        }
    };

    /// <summary>A one-function core; by default a graphics core in Pascal, which has no manual resource.</summary>
    public static TestCore Core(
        string id = "screen",
        string[]? dependencies = null,
        string[]? languages = null,
        RuntimeLanguageBinding? binding = null,
        string[]? apis = null,
        Dictionary<string, IReadOnlyList<string>>? apisByLanguage = null) => new(
        new RuntimeCoreDefinition(id, id, "Draws.", dependencies ?? ["text"], apis ?? ["rt_plot"], RequiresGraphics: true,
            SupportedLanguageIds: languages ?? ["pascal"], ApiFunctionsByLanguage: apisByLanguage),
        ("pascal", binding ?? new RuntimeLanguageBinding("pascal", [], [Member("Plot", "rt_plot")])));
}
