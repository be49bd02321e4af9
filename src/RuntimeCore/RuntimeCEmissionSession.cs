/*
 * Collects requests for C runtime functions and types, then builds one C source text holding them
 * and everything they reach. Functions come either from a dictionary of feature definitions, each
 * one a complete function, or from C text returned by the source factory, which is split by regex
 * into static function definitions and a leftover prelude. EmitType and EmitFunction only record
 * requests and return an empty string. GenerateSource then orders the reachable functions
 * callee-first and joins the preprocessor, include, global, type and function sections. Parsing
 * happens once, on first need, with the context passed at that time.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RuntimeCore;

public sealed class RuntimeCEmissionSession
{
    /// <summary>
    /// Matches a static function definition at the start of a line: optional const, a return type
    /// with optional pointer stars, and the name in group 1. The parameter list may hold no
    /// parentheses, braces, semicolons or newlines. The opening brace may sit on the same line or
    /// the next one, and the match ends on that brace.
    /// </summary>
    private static readonly Regex FunctionPattern = new(
        @"(?m)^[ \t]*static[ \t]+(?:const[ \t]+)?[A-Za-z_]\w*(?:[ \t]*\*+)?[ \t]*([A-Za-z_]\w*)[ \t]*\([^(){};\r\n]*\)[ \t]*(?:\r?\n[ \t]*)?\{",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches a one-line static declaration ending in a semicolon, with the declared name in group
    /// 1; used to drop prototypes of functions that were cut out of the prelude.
    /// </summary>
    private static readonly Regex StaticPrototypePattern = new(
        @"(?m)^[ \t]*static\b[^;{}\r\n]*\b([A-Za-z_]\w*)[ \t]*\([^;{}\r\n]*\)[ \t]*;[ \t]*(?:\r?\n)?",
        RegexOptions.CultureInvariant
    );

    private readonly Func<RuntimeCoreContext, string> _sourceFactory;
    private readonly IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? _featureDefinitions;
    private readonly HashSet<string> _requestedFunctions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed case-insensitively, and TryAdd keeps the first type registered under a name.
    /// </summary>
    private readonly Dictionary<string, RuntimeLanguageType> _requestedTypes = new(StringComparer.OrdinalIgnoreCase);
    private string? _source;
    private string? _prelude;
    /// <summary>
    /// Null until EnsureParsed runs; after that it serves as the parse cache.
    /// </summary>
    private Dictionary<string, Function>? _functions;

    public RuntimeCEmissionSession(
        Func<RuntimeCoreContext, string> sourceFactory,
        IReadOnlyDictionary<string, RuntimeCFeatureDefinition>? featureDefinitions = null
    )
    {
        _sourceFactory =
            sourceFactory ?? throw new ArgumentNullException(nameof(sourceFactory));
        _featureDefinitions = featureDefinitions;
        if (featureDefinitions is not null)
        {
            foreach (var (name, definition) in featureDefinitions)
            {
                // EnsureParsed keys functions by definition.Name, so a mismatched key would make a
                // lookup by key fail later.
                if (!name.Equals(definition.Name, StringComparison.Ordinal))
                    throw new ArgumentException(
                        $"C feature key '{name}' does not match definition name '{definition.Name}'.",
                        nameof(featureDefinitions)
                    );
            }
        }
    }

    public string EmitType(RuntimeLanguageType type, RuntimeCoreContext context)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(context);
        // Types without a generated declaration are ignored; the declaration text is emitted later
        // by GenerateSource, not returned here.
        if (!string.IsNullOrWhiteSpace(type.GeneratedCDeclaration))
            _requestedTypes.TryAdd(type.Name, type);
        return string.Empty;
    }

    public string EmitFunction(string functionName, RuntimeCoreContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);
        ArgumentNullException.ThrowIfNull(context);
        // Parsing here lets an unknown name fail at request time instead of during generation.
        EnsureParsed(context);
        if (!_functions!.ContainsKey(functionName))
            throw new InvalidOperationException(
                "Runtime C function '" + functionName + "' was not defined by its runtime core."
            );
        _requestedFunctions.Add(functionName);
        return string.Empty;
    }

    public string GenerateSource(RuntimeCoreContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // With nothing requested, the source factory is never called.
        if (_requestedFunctions.Count == 0 && _requestedTypes.Count == 0)
            return string.Empty;
        EnsureParsed(context);
        var orderedFunctions = new List<Function>();
        var visited = new HashSet<string>(StringComparer.Ordinal);

        foreach (var functionName in _requestedFunctions)
            Visit(_functions![functionName]);

        // In source-parsed mode every Feature is null, so these sections start empty and are
        // replaced from the prelude below.
        var features = orderedFunctions.Where(function => function.Feature is not null).Select(function => function.Feature!).ToArray();
        var preprocessors = string.Join(Environment.NewLine, features.SelectMany(feature => feature.PreprocessorDirectives ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal));
        var includes = string.Join(Environment.NewLine, features.SelectMany(feature => feature.Includes ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase));
        var globals = string.Join(Environment.NewLine, features.SelectMany(feature => feature.GlobalDeclarations ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal));
        var featureTypes = string.Join(Environment.NewLine, features.SelectMany(feature => feature.TypeDeclarations ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal));
        if (_featureDefinitions is null)
        {
            // Hoist the unconditional #include lines out of the prelude and move the
            // POSIX feature-test guard ahead of them; the rest of the prelude follows.
            var (headerIncludes, preludeBody) = ExtractUnconditionalIncludes(_prelude!);
            includes = headerIncludes;
            globals = preludeBody.Trim();
            // Matches a three-line guard, #ifndef _WIN32 / #define of one of the two macros /
            // #endif, and moves it to the preprocessor section so it appears once, first.
            var guardMatch = Regex.Match(
                globals,
                @"(?m)^[ \t]*#ifndef _WIN32\r?\n[ \t]*#define (?:_POSIX_C_SOURCE 200809L|_GNU_SOURCE)\r?\n[ \t]*#endif[ \t]*(?:\r?\n)?",
                RegexOptions.CultureInvariant
            );
            preprocessors = guardMatch.Success ? guardMatch.Value.Trim() : string.Empty;
            if (guardMatch.Success)
                globals = globals.Remove(guardMatch.Index, guardMatch.Length).Trim();
        }

        var requestedTypes = string.Join(Environment.NewLine, _requestedTypes.Values.Select(type => type.GeneratedCDeclaration!));
        // Joined even when one part is empty; the resulting blank lines are harmless, and a
        // whitespace-only section is dropped at the final join.
        var types = string.Join(
            Environment.NewLine,
            featureTypes,
            requestedTypes
        );
        var body = string.Join(Environment.NewLine + Environment.NewLine, orderedFunctions.Select(function => function.Code));
        // Sections are separated by one blank line, in the fixed order preprocessor, includes,
        // globals, types, functions.
        return string.Join(Environment.NewLine + Environment.NewLine, new[] { preprocessors, includes, globals, types, body }.Where(section => !string.IsNullOrWhiteSpace(section)));

        void Visit(Function function)
        {
            // Marking before recursing stops mutual or self recursion from looping; a function
            // already on the stack is simply skipped.
            if (!visited.Add(function.Name))
                return;
            // Declared dependencies are visited before references found in the body, so they come
            // earlier in the output.
            if (function.Feature?.Dependencies is { } dependencies)
            {
                foreach (var dependency in dependencies)
                {
                    if (!_functions!.TryGetValue(dependency, out var dependencyFunction))
                        throw new InvalidOperationException(
                            $"C feature '{function.Name}' depends on unknown feature '{dependency}'."
                        );
                    Visit(dependencyFunction);
                }
            }
            // Scans the masked body for any known function name as a whole word, so names inside
            // strings or comments do not pull code in. Example: a body containing "helper(x)" with
            // helper known causes helper to be emitted before this function.
            foreach (var candidate in _functions!.Values)
            {
                if (Regex.IsMatch(
                        function.Body,
                        @"\b" + Regex.Escape(candidate.Name) + @"\b",
                        RegexOptions.CultureInvariant
                    ))
                {
                    Visit(candidate);
                }
            }
            // Post-order: a function is added only after everything it reaches, so callees precede
            // callers.
            orderedFunctions.Add(function);
        }
    }

    private static (string Includes, string Body) ExtractUnconditionalIncludes(string prelude)
    {
        var includes = new List<string>();
        var body = new StringBuilder();
        // Counts #if/#ifdef/#ifndef nesting, because only includes outside any conditional are
        // hoisted.
        var depth = 0;
        foreach (var line in prelude.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var trimmed = line.TrimStart();
            // The include test runs before this line's own directive updates depth. An include
            // line followed by a trailing comment stays in the body.
            if (depth == 0 && Regex.IsMatch(
                line,
                @"^[ \t]*#include[ \t]+(?:<[^>\r\n]+>|""[^""\r\n]+"")\s*$",
                RegexOptions.CultureInvariant
            ))
            {
                includes.Add(line.Trim());
            }
            else
            {
                // AppendLine rewrites every line ending as Environment.NewLine.
                body.AppendLine(line);
            }

            if (trimmed.StartsWith("#if", StringComparison.Ordinal))
                depth++;
            else if (trimmed.StartsWith("#endif", StringComparison.Ordinal))
                depth = Math.Max(0, depth - 1);
        }
        return (
            string.Join(Environment.NewLine, includes.Distinct(StringComparer.OrdinalIgnoreCase)),
            body.ToString()
        );
    }

    private void EnsureParsed(RuntimeCoreContext context)
    {
        if (_functions is not null)
            return;
        _functions = new Dictionary<string, Function>(StringComparer.Ordinal);
        if (_featureDefinitions is not null)
        {
            foreach (var definition in _featureDefinitions.Values)
            {
                // In feature mode each definition's trimmed code is the whole function. Its masked
                // text, header included, is the body used for the reference scan.
                var code = definition.Code.Trim();
                _functions.Add(
                    definition.Name,
                    new Function(
                        definition.Name,
                        0,
                        code.Length,
                        MaskCText(code),
                        code,
                        definition
                    )
                );
            }
            // Both are set to empty strings, so feature mode never calls the source factory.
            _prelude = string.Empty;
            _source = string.Empty;
            return;
        }
        _source = _sourceFactory(context);
        var masked = MaskCText(_source);
        foreach (Match match in FunctionPattern.Matches(_source))
        {
            var openingBrace = match.Index + match.Length - 1;
            // Searched in the masked text, so braces inside strings or comments are not counted.
            var closingBrace = FindClosingBrace(masked, openingBrace);
            // A definition with no balanced closing brace is left in the prelude.
            if (closingBrace < 0)
                continue;
            var name = match.Groups[1].Value;
            // A later definition with the same name replaces the earlier one.
            _functions[name] = new Function(
                name,
                match.Index,
                closingBrace + 1,
                masked[(openingBrace + 1)..closingBrace],
                _source[match.Index..(closingBrace + 1)],
                null
            );
        }
        var sb = new StringBuilder(_source);
        // Removing from the highest offset down keeps lower offsets valid. Example: with spans
        // 10–50 and 100–150, cutting 100–150 first leaves 10–50 where it was.
        foreach (var function in _functions.Values.OrderByDescending(function => function.Start))
            sb.Remove(function.Start, function.End - function.Start);
        var prelude = sb.ToString();
        // Only prototypes of extracted functions are removed; other static declarations stay in
        // the prelude.
        _prelude = StaticPrototypePattern.Replace(
            prelude,
            match => _functions.ContainsKey(match.Groups[1].Value)
                ? string.Empty
                : match.Value
        );
    }

    /// <summary>
    /// Starts on the opening brace, so depth becomes 1 at once and the brace that brings it back to
    /// 0 is returned. Example: "{a{b}c}" gives 6. Returns -1 when unbalanced.
    /// </summary>
    private static int FindClosingBrace(string source, int openingBrace)
    {
        var depth = 0;
        for (var index = openingBrace; index < source.Length; index++)
        {
            if (source[index] == '{')
                depth++;
            else if (source[index] == '}' && --depth == 0)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Blanks string and character literals and comments with spaces and keeps every other
    /// character. Length and newlines are kept, so offsets in the result match the source one to
    /// one. Modes: 0 code, 1 string, 2 character, 3 line comment, 4 block comment.
    /// </summary>
    private static string MaskCText(string source)
    {
        var chars = source.ToCharArray();
        var mode = 0;
        var escape = false;
        for (var index = 0; index < source.Length; index++)
        {
            var current = source[index];
            var next = index + 1 < source.Length ? source[index + 1] : '\0';
            if (mode == 0)
            {
                if (current == '"')
                {
                    mode = 1;
                    chars[index] = ' ';
                }
                else if (current == '\'')
                {
                    mode = 2;
                    chars[index] = ' ';
                }
                else if (current == '/' && next == '/')
                {
                    mode = 3;
                    // Safe to write index + 1 here, since next being '/' or '*' means that
                    // position exists.
                    chars[index] = chars[index + 1] = ' ';
                    index++;
                }
                else if (current == '/' && next == '*')
                {
                    mode = 4;
                    chars[index] = chars[index + 1] = ' ';
                    index++;
                }
                continue;
            }
            // Newlines inside comments and literals are kept so line structure and offsets stay
            // intact.
            if (current is not '\n' and not '\r')
                chars[index] = ' ';
            // The newline that ends a line comment is kept and code scanning resumes after it.
            if (mode == 3 && current == '\n')
                mode = 0;
            else if (mode == 4 && current == '*' && next == '/')
            {
                chars[index + 1] = ' ';
                index++;
                mode = 0;
            }
            else if ((mode == 1 || mode == 2) && escape)
                escape = false;
            else if (mode == 1 && current == '\\')
                escape = true;
            else if (mode == 2 && current == '\\')
                escape = true;
            else if (mode == 1 && current == '"')
                mode = 0;
            else if (mode == 2 && current == '\'')
                mode = 0;
        }
        return new string(chars);
    }

    /// <summary>
    /// Start and End are offsets into the parsed source, End exclusive. Body is masked text used
    /// only for the reference scan, and Code is the text emitted. Feature is null in source-parsed
    /// mode.
    /// </summary>
    private sealed record Function(
        string Name,
        int Start,
        int End,
        string Body,
        string Code,
        RuntimeCFeatureDefinition? Feature
    );
}

public sealed record RuntimeCoreBuildPlan(
    bool UsesGraphics,
    IReadOnlyList<string> IncludedCoreIds,
    string LanguageId
);
