/*
 * Runs xUnit checks on the runtime core library using fixture cores from `TestCores`. The checks
 * cover four areas: composer construction rejecting malformed cores, build plans ordering and
 * deduplicating cores, Markdown manuals and examples for C versus other languages, and C
 * generation. C generation is checked both from a source template and from per-feature
 * definitions. Each expected string pins the exact output, so changing formatting in the library
 * means updating these assertions.
 */
using RuntimeCore;
using Xunit;
using static RuntimeCore.Tests.TestCores;

namespace RuntimeCore.Tests;

public class RuntimeCoreTests
{
    /// <summary>
    /// Registration order is text, io, screen, and `Core()` makes screen depend on text.
    /// </summary>
    private static RuntimeCoreComposer Composer() => new([Text(), Io(), Core()]);

    /// <summary>
    /// Dropping empty entries lets comparisons ignore the blank lines between emitted C sections.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void Definitions_come_back_with_their_bindings_and_emitters()
    {
        var definitions = Composer().Definitions;

        // Definitions keep registration order.
        Assert.Equal(["text", "io", "screen"], definitions.Select(definition => definition.Id));
        var text = definitions.Single(definition => definition.Id == "text");
        Assert.Equal(["c", "basic"], text.LanguageBindings.Keys);
        var c = text.LanguageBindings["c"];
        // `TestCores` sets no `EmitC` on members or types, so these delegates must come from the
        // returned definitions.
        Assert.All(c.Members, member => Assert.NotNull(member.EmitC));
        Assert.NotNull(c.DataTypes["str"].EmitC);
    }

    [Theory]
    [InlineData("null", "cannot contain null entries")]
    [InlineData("duplicate", "Runtime core IDs must be unique.")]
    [InlineData("languages", "exactly one language binding for each supported language ID")]
    [InlineData("binding key", "binding whose key does not match language ID 'basic'")]
    [InlineData("type", "invalid language type mapping for 'pascal'")]
    [InlineData("C name", "callable binding without a generated-C name")]
    [InlineData("incomplete", "incomplete or unknown generated-C API mapping")]
    [InlineData("unknown", "incomplete or unknown generated-C API mapping")]
    [InlineData("subset languages", "API function subsets for exactly its supported languages")]
    public void Composer_refuses_invalid_cores(string fault, string message)
    {
        // " TEXT " collides with "text" once it is trimmed and compared case-insensitively. Each
        // other case breaks one rule: a missing binding for basic, a basic binding under the
        // pascal key, a blank C type name, a null C name, an API name with no member, and a subset
        // given for an unsupported language or one that leaves out a supported one.
        IRuntimeCore?[] cores = fault switch
        {
            "null" => [Text(), null],
            "duplicate" => [Text(), Io(), Text(" TEXT ")],
            "languages" => [Core(languages: ["pascal", "basic"])],
            "binding key" => [Core(binding: new RuntimeLanguageBinding("basic", [], [Member("Plot", "rt_plot")]))],
            "type" => [Core(binding: new RuntimeLanguageBinding("pascal", [new RuntimeLanguageType("Str", " ")], []))],
            "C name" => [Core(binding: new RuntimeLanguageBinding("pascal", [], [Member("Plot", null!)]))],
            "incomplete" => [Core(apis: ["rt_plot", "rt_fill"])],
            "unknown" => [Core(apisByLanguage: new() { ["pascal"] = ["rt_plot", "rt_fill"] })],
            _ => [Core(apisByLanguage: new() { ["basic"] = ["rt_plot"] })]
        };

        // The `!` only silences the nullable warning, because the null entry has to reach the
        // constructor. `ThrowsAny` also accepts subclasses such as `ArgumentNullException`.
        var error = Assert.ThrowsAny<ArgumentException>(() => new RuntimeCoreComposer(cores!));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Build_plan_puts_dependencies_first_once_and_refuses_bad_requests()
    {
        var composer = Composer();

        // " SCREEN " is trimmed and case-folded, the repeated "screen" is kept once, and its
        // dependency text goes first, giving ["text", "screen"].
        var plan = composer.CreateBuildPlan([" SCREEN ", "text", "screen"], Linux);

        Assert.Equal(["text", "screen"], plan.IncludedCoreIds);
        // Graphics use comes from screen's `RequiresGraphics`.
        Assert.True(plan.UsesGraphics);
        Assert.Equal("c", plan.LanguageId);
        // The `with` copy changes only the language, so the plan takes its language from the
        // context.
        var basicPlan = composer.CreateBuildPlan(["io"], Linux with { LanguageId = "basic" });
        Assert.False(basicPlan.UsesGraphics);
        Assert.Equal("basic", basicPlan.LanguageId);
        Assert.Throws<ArgumentException>(() => composer.CreateBuildPlan(["text"], new RuntimeCoreContext("macOS")));
        // A width of zero and a height of 8193 both fall outside the accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => composer.CreateBuildPlan(["text"], Linux with { ScreenWidth = 0 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => composer.CreateBuildPlan(["text"], Linux with { ScreenHeight = 8193 }));
        Assert.Contains("not registered", Assert.Throws<InvalidOperationException>(
            () => composer.CreateBuildPlan(["sound"], Linux)).Message);
        // a depends on b and b depends on a, so resolving a finds the cycle.
        var cyclic = new RuntimeCoreComposer([Core("a", ["b"]), Core("b", ["a"])]);
        Assert.Contains("cycle", Assert.Throws<InvalidOperationException>(
            () => cyclic.CreateBuildPlan(["a"], Linux)).Message);
    }

    [Fact]
    public void Manual_for_c_lists_types_and_features_with_the_example()
    {
        // `TestCore` does not declare `GetManual`, so the call goes through the interface.
        var manual = ((IRuntimeCore)Text()).GetManual("c");

        // The title combines the display name with a language label, and only the description's
        // first sentence follows it, which is why "generated" must be absent.
        Assert.StartsWith("# Text for C\n\nHandles text.\n", manual);
        Assert.Contains("\nText handles strings.\n", manual);
        Assert.DoesNotContain("generated", manual);
        // The C manual keeps the type's C storage note, while the BASIC manual shows only "A
        // string."
        Assert.Contains("| `Str` | A string. Stored as a C char pointer. |", manual);
        // Procedures are shown without a return type, and functions with their C return type.
        Assert.Contains("| `print` | `print(Str s)` | Prints a line. |", manual);
        Assert.Contains("| `len` | `int len(Str s)` | Counts characters. |", manual);
        Assert.DoesNotContain("Supported operations", manual);
        // The example paragraph reuses the first member's description.
        Assert.Contains("This example demonstrates Prints a line.\n\n``` c\nprint(\"hi\");\n```", manual);
    }

    [Fact]
    public void Manual_for_another_language_leaves_out_c_details_and_refuses_missing_ones()
    {
        IRuntimeCore text = Text();

        var manual = text.GetManual("basic");

        Assert.StartsWith("# Text for BASIC\n", manual);
        Assert.Contains("\nText handles strings.\n", manual);
        Assert.DoesNotContain(" C ", manual);
        Assert.Contains("| `Str` | A string. |", manual);
        // `PRINT` has no description of its own, so this text comes from the BASIC manual.
        Assert.Contains("| `PRINT` | `PRINT(Str s)` | Prints a string with its length. |", manual);
        Assert.DoesNotContain("rt_len", manual);
        Assert.Contains("| Supported operations | Use the language's usual syntax | Handles text. |", manual);
        // An unsupported language is an argument error. A supported language with no manual
        // resource is an invalid operation.
        Assert.Throws<ArgumentException>(() => text.GetManual("cobol"));
        Assert.Contains("Markdown manual", Assert.Throws<InvalidOperationException>(() => ((IRuntimeCore)Core()).GetManual("pascal")).Message);
    }

    [Fact]
    public void Example_is_the_first_fenced_block_and_a_resource_without_one_is_refused()
    {
        // Only the content of the first fenced block comes back, without the fence lines.
        Assert.Equal("print(\"hi\");", ((IRuntimeCore)Text()).GetExample("c"));
        Assert.Contains("malformed", Assert.Throws<InvalidOperationException>(() => ((IRuntimeCore)Core()).GetExample("pascal")).Message);
    }

    [Fact]
    public void Feature_descriptions_come_from_the_member_then_the_manual_then_a_default()
    {
        // `print` takes its member description, `len` takes the manual, and `brace` gets the
        // default "Provides the function " + name.
        var descriptions = RuntimeCoreManualBuilder.GetFeatureDescriptions(Text(), "c");

        Assert.Equal("Prints a line.", descriptions["print"]);
        Assert.Equal("Counts characters.", descriptions["len"]);
        Assert.Equal("Provides the function brace.", descriptions["brace"]);
    }

    [Fact]
    public void C_from_a_template_holds_only_the_used_functions_and_their_callees()
    {
        IRuntimeCore text = Text();

        var source = text.GenerateC(Linux, "c", new HashSet<string> { "rt_print", "rt_brace", "Str" });

        Assert.Equal(
        [
            "#ifndef _WIN32", "#define _POSIX_C_SOURCE 200809L", "#endif",
            "#include <stdio.h>", "#include <string.h>",
            "typedef const char *rt_str;",
            "static int rt_len(const char *s)", "{", "    return (int)strlen(s);", "}",
            "static void rt_print(const char *s)", "{", "    printf(\"%d:%s\\n\", rt_len(s), s);", "}",
            "static const char *rt_brace(void)", "{", "    /* } */", "    return \"}\";", "}"
        ], Lines(source));
        // An empty set yields nothing, not even the preamble.
        Assert.Equal(string.Empty, text.GenerateC(Linux, "c", new HashSet<string>()));
        Assert.Throws<InvalidOperationException>(() => text.GenerateC(Linux, "cobol", new HashSet<string> { "rt_print" }));
        // `rt_missing` is in the API list but absent from the template, and the error names it.
        Assert.Contains("rt_missing", Assert.Throws<InvalidOperationException>(
            () => text.GenerateC(Linux, "c", new HashSet<string> { "rt_missing" })).Message);
    }

    [Fact]
    public void C_from_feature_definitions_orders_sections_and_dependencies()
    {
        IRuntimeCore io = Io();

        // Sections come out as directives, includes, globals, types, then bodies with dependencies
        // first. Shared lines appear once, and `io_unused`'s stdlib include is left out.
        var source = io.GenerateC(Linux, "c", new HashSet<string> { "io_write" });

        Assert.Equal(
        [
            "#define IO_SIZE 64",
            "#include <stdio.h>", "#include <string.h>",
            "static int io_count;",
            "typedef struct io_state { int open; } io_state;",
            "static char io_buffer_data[IO_SIZE];",
            "static void io_write(const char *s) { io_count++; snprintf(io_buffer_data, IO_SIZE, \"%s\", s); }"
        ], Lines(source));
    }

    [Fact]
    public void C_feature_definitions_refuse_a_mismatched_key_and_an_unknown_dependency()
    {
        var used = new HashSet<string> { "io_write" };
        // The key says `io_write` but the feature names itself `io_put`.
        IRuntimeCore renamed = Io(new Dictionary<string, RuntimeCFeatureDefinition> { ["io_write"] = new("io_put", "") });
        IRuntimeCore unknown = Io(new Dictionary<string, RuntimeCFeatureDefinition>
        {
            ["io_write"] = new("io_write", "static void io_write(void) { }", Dependencies: ["io_flush"])
        });

        Assert.Contains("does not match", Assert.Throws<ArgumentException>(() => renamed.GenerateC(Linux, "c", used)).Message);
        // `io_flush` is not among the supplied features.
        Assert.Contains("io_flush", Assert.Throws<InvalidOperationException>(() => unknown.GenerateC(Linux, "c", used)).Message);
    }

    [Fact]
    public void Method_binding_emits_code_shared_by_overloads_once()
    {
        RuntimeLanguageMember Overload(string cName, string code) =>
            Member("Print", cName) with { EmitC = (_, _) => code };
        var method = new RuntimeMethodBinding(
            "Print",
            [Overload("print_int", "shared"), Overload("print_text", "shared"), Overload("print_real", "unused")]);

        // Only `print_int` and `print_text` are used. Both emit "shared", which must appear once,
        // and `print_real`'s code must not appear.
        var code = method.EmitC(Linux, new RuntimeCEmissionSession(_ => string.Empty),
            new HashSet<string> { "print_int", "print_text" });

        Assert.Equal("shared", code);
    }
}
