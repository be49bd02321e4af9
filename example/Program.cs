/*
 * Hands one console core to a composer, asks it for a build plan under a Linux context, and prints
 * the plan, the core's C manual and its generated C. `ConsoleCore` supplies three pieces: a
 * definition listing its C API names, a lazily built C binding for one text type and three
 * callables, and a C source template.
 */
using RuntimeCore;

// The caller's part: hand a core to the composer, plan a build, read its manual, emit its C.
IRuntimeCore console = new ConsoleCore();
var composer = new RuntimeCoreComposer([console]);
// The tests show the composer refusing other platform strings, such as "macOS", with an
// `ArgumentException`.
var context = new RuntimeCoreContext("Linux");

var plan = composer.CreateBuildPlan(["console"], context);
Console.WriteLine("Build plan: " + string.Join(", ", plan.IncludedCoreIds) + " (" + plan.LanguageId + ")");
Console.WriteLine();
Console.WriteLine(console.GetManual("c"));
Console.WriteLine("// Generated C runtime for rt_write_line and Text:");
// The used set mixes a callable's C name with the type name `Text`. Going by the template tests,
// the output keeps `rt_write_line` and its callee `rt_write_text`, leaves out `rt_text_length`,
// and adds the typedef from `GeneratedCDeclaration`.
Console.WriteLine(console.GenerateC(context, "c", new HashSet<string> { "rt_write_line", "Text" }));

// A runtime core as a compiler hands it in: its definition, its C binding and its C source template.
sealed class ConsoleCore : IRuntimeCore
{
    /// <summary>
    /// The empty list is the dependency list. Every API name here must match a binding member's
    /// generated C name, or the composer rejects the core.
    /// </summary>
    public RuntimeCoreDefinition Definition { get; } = new(
        "console",
        "Console",
        "Writes text to standard output.",
        [],
        ["rt_write_text", "rt_write_line", "rt_text_length"],
        SupportedLanguageIds: ["c"]);

    /// <summary>
    /// The key must equal the binding's own language ID, with exactly one binding per supported
    /// language. The factory builds a fresh binding on each call.
    /// </summary>
    public IReadOnlyDictionary<string, Func<RuntimeLanguageBinding>> LanguageBindings { get; } =
        new Dictionary<string, Func<RuntimeLanguageBinding>>(StringComparer.OrdinalIgnoreCase)
        {
            ["c"] = () => new RuntimeLanguageBinding(
                "c",
                [new RuntimeLanguageType("Text", "rt_text", "A piece of text.") { GeneratedCDeclaration = "typedef const char *rt_text;" }],
                [
                    Procedure("rt_write_text"),
                    Procedure("rt_write_line"),
                    new RuntimeLanguageMember(RuntimeLanguageMemberKind.Function, "rt_text_length", [Text], "int", GeneratedCName: "rt_text_length")
                ])
        };

    /// <summary>
    /// The type name "rt_text" matches the C name of the `Text` type, so the parameter refers to
    /// that type.
    /// </summary>
    private static readonly RuntimeLanguageParameter Text = new("text", "rt_text");

    /// <summary>
    /// A procedure has no return type, and its generated C name is set to the member name, since
    /// the tests show a callable without a C name is refused.
    /// </summary>
    private static RuntimeLanguageMember Procedure(string name) =>
        new(RuntimeLanguageMemberKind.Procedure, name, [Text], GeneratedCName: name);

    /// <summary>
    /// The template ignores the context. Its forward declaration and unrequested functions are
    /// dropped when only part of the API is used.
    /// </summary>
    public string GetSourceTemplate(RuntimeCoreContext context) => """
        #ifndef _WIN32
        #define _POSIX_C_SOURCE 200809L
        #endif
        #include <stdio.h>
        #include <string.h>

        static void rt_write_text(const char *text);

        static void rt_write_text(const char *text)
        {
            fputs(text, stdout);
        }

        static void rt_write_line(const char *text)
        {
            rt_write_text(text);
            fputs("\n", stdout);
        }

        static int rt_text_length(const char *text)
        {
            return (int)strlen(text);
        }
        """;
}
