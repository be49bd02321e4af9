/*
 * Registers runtime cores, checks each core's definition and language bindings once at
 * construction, then resolves selected core ids into a build plan ordered by dependency. The
 * composer keeps one case-insensitive id map, filled in the constructor and read by Definitions
 * and CreateBuildPlan. The static manual builder reads Markdown manual and example resources
 * embedded in the core's own assembly. It derives one description per member name, taken from the
 * member's own text or from a matching manual table row. It drops sentences that look like
 * implementation detail, and it filters more strictly for every language except C.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace RuntimeCore;

public sealed class RuntimeCoreComposer
{
    /// <summary>
    /// Keyed by the trimmed id and compared without regard to case; written only by the
    /// constructor.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IRuntimeCore> _cores;

    public RuntimeCoreComposer(IEnumerable<IRuntimeCore> cores)
    {
        ArgumentNullException.ThrowIfNull(cores);

        // Materialized once, so the null check, the duplicate count and the per-core checks all
        // walk the same items even when the input sequence is lazy.
        var allCores = cores.ToArray();
        if (allCores.Any(core => core is null))
        {
            throw new ArgumentException("Runtime core collections cannot contain null entries.", nameof(cores));
        }

        // Each group keeps only its first core, and ValidateId throws on a null or blank id.
        // Duplicates are caught next by comparing counts, not here.
        _cores = allCores.GroupBy(
            core => ValidateId(core.Definition.Id),
            StringComparer.OrdinalIgnoreCase).ToDictionary(
            group => group.Key, group => group.First(),
            StringComparer.OrdinalIgnoreCase);

        // A mismatch means ids collided after trimming and case folding. For example, "Audio" and
        // " audio " give one key for two cores.
        if (_cores.Count != allCores.Length)
        {
            throw new ArgumentException("Runtime core IDs must be unique.", nameof(cores));
        }

        foreach (var core in allCores)
        {
            var bindings = core.LanguageBindings;
            // A null supported-language list counts as empty, so such a core must also have no
            // bindings.
            var supportedLanguages = (core.Definition.SupportedLanguageIds ?? Array.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The binding keys must equal the supported ids as sets, compared without regard to
            // case. An extra binding fails, and so does a missing one.
            if (!supportedLanguages.SetEquals(bindings.Keys))
            {
                throw new ArgumentException(
                    $"Runtime core '{core.Definition.Id}' must declare exactly one language binding for each supported language ID.",
                    nameof(cores));
            }

            // C function names are compared ordinally, so names that differ only in case are
            // distinct.
            var allowedCApis = core.Definition.ApiFunctions.ToHashSet(StringComparer.Ordinal);
            var perLanguageApis = core.Definition.ApiFunctionsByLanguage ??
                                  new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            // A null or empty per-language map means every language must expose the full API list.
            // A non-empty map must name exactly the bound languages.
            if (perLanguageApis.Count > 0 &&
                !perLanguageApis.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(bindings.Keys))
            {
                throw new ArgumentException(
                    $"Runtime core '{core.Definition.Id}' must declare API function subsets for exactly its supported languages.",
                    nameof(cores));
            }

            foreach (var (languageId, bindingFactory) in bindings)
            {
                // Each factory is invoked here, so a factory that throws, or a binding whose
                // LanguageId disagrees with its key, fails at construction.
                var binding = bindingFactory();
                if (!languageId.Equals(binding.LanguageId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        $"Runtime core '{core.Definition.Id}' has a binding whose key does not match language ID '{binding.LanguageId}'.",
                        nameof(cores));
                }

                // Every mapped type needs both a learner-facing name and a C type name.
                if (binding.DataTypes.Values.Any(type =>
                        string.IsNullOrWhiteSpace(type.Name) ||
                        string.IsNullOrWhiteSpace(type.GeneratedCType)))
                {
                    throw new ArgumentException(
                        $"Runtime core '{core.Definition.Id}' has an invalid language type mapping for '{languageId}'.",
                        nameof(cores));
                }

                // Only functions and procedures must carry a generated C name. Statements, types
                // and constants may leave it null.
                if (binding.Members.Any(member =>
                        member.Kind is RuntimeLanguageMemberKind.Function or RuntimeLanguageMemberKind.Procedure &&
                        string.IsNullOrWhiteSpace(member.GeneratedCName)))
                {
                    throw new ArgumentException(
                        $"Runtime core '{core.Definition.Id}' has a callable binding without a generated-C name for '{languageId}'.",
                        nameof(cores));
                }

                // Duplicates are removed, so several members that map to one C function count once
                // in the set comparison below.
                var generatedCNames = binding.Members
                    .Where(member => member.GeneratedCName is not null)
                    .Select(member => member.GeneratedCName!)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Example: a core lists A, B and C overall and gives one language the subset {A,
                // B}. That binding's distinct C names must then be exactly {A, B}. With no subset
                // for the language they must be {A, B, C}.
                var expectedApis = perLanguageApis.TryGetValue(languageId, out var apiSubset)
                    ? apiSubset.ToHashSet(StringComparer.Ordinal)
                    : allowedCApis;
                // The superset test rejects a subset that names a function missing from the core's
                // overall list.
                if (!allowedCApis.IsSupersetOf(expectedApis) ||
                    !expectedApis.SetEquals(generatedCNames))
                {
                    throw new ArgumentException(
                        $"Runtime core '{core.Definition.Id}' has an incomplete or unknown generated-C API mapping for '{languageId}'.",
                        nameof(cores));
                }
            }
        }
    }

    /// <summary>
    /// Rebuilt on every read. Each binding factory runs again and WithEmitters is applied, and the
    /// with-expression puts the resulting map on a copy of each definition.
    /// </summary>
    public IReadOnlyCollection<RuntimeCoreDefinition> Definitions =>
        _cores.Values
            .Select(core => core.Definition with
            {
                LanguageBindings = core.LanguageBindings
                    .ToDictionary(pair => pair.Key, pair => pair.Value().WithEmitters(), StringComparer.OrdinalIgnoreCase)
            })
            .ToArray();

    public RuntimeCoreBuildPlan CreateBuildPlan(
        IEnumerable<string> selectedCoreIds,
        RuntimeCoreContext context)
    {
        ArgumentNullException.ThrowIfNull(selectedCoreIds);
        ArgumentNullException.ThrowIfNull(context);
        // The platform match is exact and case-sensitive, so "windows" is rejected.
        if (context.TargetPlatform is not ("Windows" or "Linux"))
        {
            throw new ArgumentException("The runtime target must be Windows or Linux.", nameof(context));
        }

        // Width and height must each lie in 1..8192 inclusive.
        if (context.ScreenWidth is < 1 or > 8192 || context.ScreenHeight is < 1 or > 8192)
        {
            throw new ArgumentOutOfRangeException(nameof(context), "Graphics dimensions must be in the range 1..8192.");
        }

        // ordered receives each core after all of its dependencies. visiting holds the ids on the
        // current recursion path, and included holds finished ids so a shared dependency is added
        // once.
        var ordered = new List<IRuntimeCore>();
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var selected in selectedCoreIds)
        {
            Include(selected);
        }

        // Graphics are required if any included core needs them, and the language falls back to
        // "c" when the context gives none.
        return new RuntimeCoreBuildPlan(
            ordered.Any(core => core.Definition.RequiresGraphics),
            ordered.Select(core => core.Definition.Id).ToArray(),
            context.LanguageId ?? "c");

        // Depth-first post-order: selecting X, where X depends on Y and Y on Z, yields Z, Y, X.
        // Ids already finished are skipped, so repeats in the selection are harmless.
        void Include(string id)
        {
            var canonicalId = ValidateId(id);
            if (included.Contains(canonicalId))
            {
                return;
            }

            // The lookup comes before the cycle check, so an unknown dependency is reported as
            // unregistered, not as a cycle.
            if (!_cores.TryGetValue(canonicalId, out var core))
            {
                throw new InvalidOperationException($"Runtime core '{id}' is not registered in this GalvazaCompiler build.");
            }

            // Add fails when the id is already on the current path, as in X → Y → X.
            if (!visiting.Add(canonicalId))
            {
                throw new InvalidOperationException($"Runtime core dependency cycle detected at '{id}'.");
            }

            foreach (var dependency in core.Definition.Dependencies)
            {
                Include(dependency);
            }

            // The id leaves the path before it is marked done. A later, unrelated route to it then
            // returns at the included check instead of reporting a cycle.
            visiting.Remove(canonicalId);
            included.Add(canonicalId);
            ordered.Add(core);
        }
    }

    /// <summary>
    /// Rejects null, empty or whitespace ids and returns the trimmed form, so surrounding spaces
    /// never affect a lookup.
    /// </summary>
    private static string ValidateId(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return id.Trim();
    }
}

public static class RuntimeCoreManualBuilder
{
    /// <summary>
    /// Builds the guide in this order: title, filtered description, fixed introduction, filtered
    /// manual notes, types table, features table, then the example. The manual and example
    /// resources must both exist, or this throws.
    /// </summary>
    public static string GetManual(IRuntimeCore core, string language)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        if (!core.LanguageBindings.TryGetValue(language, out var bindingFactory))
        {
            throw new ArgumentException(
                $"Runtime core '{core.Definition.Name}' does not support language '{language}'.",
                nameof(language));
        }

        // A missing manual resource throws before any text is written.
        var manual = ReadLanguageResource(core, "Manual", language, "Markdown manual");
        var binding = bindingFactory();
        var featureDescriptions = BuildFeatureDescriptions(binding, manual, language);
        var example = GetExample(core, language);
        var guide = new System.Text.StringBuilder();
        guide.Append("# ").Append(core.Definition.Name).Append(" for ").Append(GetLanguageName(language)).AppendLine()
            .AppendLine();
        var description = PrepareLearnerText(core.Definition.Description, language);
        if (!string.IsNullOrWhiteSpace(description))
        {
            guide.AppendLine(description).AppendLine();
        }

        guide.Append("This guide lists the ").Append(core.Definition.Name).Append(" features you can use in ")
            .Append(GetLanguageName(language)).AppendLine(
                " programs. Try the example, then use the feature list to explore more.")
            .AppendLine();
        var notes = PrepareLearnerNotes(manual, language);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            guide.AppendLine(notes.Trim()).AppendLine();
        }

        if (binding.DataTypes.Count > 0)
        {
            guide.AppendLine("## Useful values and types").AppendLine();
            guide.AppendLine("| Name | What it represents |").AppendLine("|---|---|");
            foreach (var type in binding.DataTypes.Values)
            {
                // The same fallback text covers two cases: a type with no description, and a
                // description whose every sentence was filtered out.
                var typeDescription = PrepareLearnerText(type.Description ?? "A value used by this feature.", language);
                guide.Append("| `").Append(Escape(type.Name)).Append("` | ")
                    .Append(Escape(string.IsNullOrWhiteSpace(typeDescription)
                        ? "A value used by this feature."
                        : typeDescription))
                    .AppendLine(" |");
            }

            guide.AppendLine();
        }

        guide.AppendLine("## Available features").AppendLine();
        guide.AppendLine(
                "Use these names in your source code. The example shows the language's spelling and punctuation.")
            .AppendLine();
        guide.AppendLine("| Name | How to write it | What it does |")
            .AppendLine("|---|---|---|");
        // For C every member is listed. Other languages hide members whose names look like
        // implementation names.
        var isC = language.Equals("c", StringComparison.OrdinalIgnoreCase);
        var learnerMembers = binding.Members
            .Where(member => isC || !IsImplementationName(member))
            .ToArray();
        foreach (var member in learnerMembers)
        {
            var parameters = string.Join(", ", member.Parameters.Select(parameter =>
                $"{parameter.Type} {parameter.Name}{(parameter.Optional ? " (optional)" : string.Empty)}"));
            var writtenForm = member.ReturnType is null
                ? $"{member.Name}({parameters})"
                : $"{member.ReturnType} {member.Name}({parameters})";
            // The features table looks up featureDescriptions by member name. That map was built
            // from this binding's own member names, case-insensitively, so every name is present.
            guide.Append("| `").Append(Escape(member.Name)).Append("` | `")
                .Append(Escape(writtenForm)).Append("` | ")
                .Append(Escape(featureDescriptions[member.Name])).AppendLine(" |");
        }

        // If any members were hidden, one summary row stands in for them, using the description or
        // a fixed fallback.
        if (learnerMembers.Length < binding.Members.Count)
        {
            var summary = string.IsNullOrWhiteSpace(description)
                ? "Explore the example to see the supported operations in this language."
                : description;
            guide.Append("| Supported operations | Use the language's usual syntax | ")
                .Append(Escape(summary)).AppendLine(" |");
        }

        guide.AppendLine().AppendLine("## Example").AppendLine();
        guide.AppendLine(BuildExampleIntroduction(core, binding, featureDescriptions, example, language)).AppendLine();
        // The code fence is tagged with the raw language id, not the display name.
        guide.Append("``` ").Append(language).AppendLine();
        guide.AppendLine(example.TrimEnd()).AppendLine("```");
        guide.AppendLine().AppendLine(
            "Save this as a project in the language shown above and run it to see the result. The sample is a starting point: change its values or add another feature from the list to experiment.");
        return guide.ToString();
    }

    private static string BuildExampleIntroduction(
        IRuntimeCore core,
        RuntimeLanguageBinding binding,
        IReadOnlyDictionary<string, string> featureDescriptions,
        string example,
        string language)
    {
        // A member counts as shown when its name appears as a whole word in the example, ignoring
        // case; neighbouring letters, digits or underscores break the match. The step then removes
        // empty descriptions, strips trailing periods, removes duplicates and keeps at most four.
        var demonstratedOperations = binding.Members
            .Where(member => Regex.IsMatch(
                example,
                @"(?<![\p{L}\p{N}_])" + Regex.Escape(member.Name) + @"(?![\p{L}\p{N}_])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .Select(member => featureDescriptions[member.Name])
            .Where(description => !string.IsNullOrWhiteSpace(description))
            .Select(description => description.Trim().TrimEnd('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();
        var description = PrepareLearnerText(core.Definition.Description, language);
        if (demonstratedOperations.Length > 0)
        {
            return "This example demonstrates " + string.Join("; ", demonstratedOperations) + ".";
        }

        // Used only when no member from the binding is found in the example.
        return string.IsNullOrWhiteSpace(description)
            ? "This example is a small introduction to " + core.Definition.Name + "."
            : "This example is a small introduction to " + core.Definition.Name + ": " + description;
    }

    /// <summary>
    /// Returns the same per-name description map that GetManual uses, and reads the manual resource
    /// to build it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetFeatureDescriptions(IRuntimeCore core, string language)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        if (!core.LanguageBindings.TryGetValue(language, out var bindingFactory))
        {
            throw new ArgumentException(
                $"Runtime core '{core.Definition.Name}' does not support language '{language}'.",
                nameof(language));
        }

        var manual = ReadLanguageResource(core, "Manual", language, "Markdown manual");
        return BuildFeatureDescriptions(bindingFactory(), manual, language);
    }

    private static IReadOnlyDictionary<string, string> BuildFeatureDescriptions(
        RuntimeLanguageBinding binding,
        string manual,
        string language)
    {
        // Members whose names differ only in case share one entry, which is described from the
        // first of them.
        return binding.Members.GroupBy(member => member.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(
            group => group.Key,
            group => GetFeatureDescription(group.First(), manual, language),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The member's own description is tried first, unless it is flagged as implementation detail.
    /// Next comes the first usable manual table row that contains its C name. Last is generic text.
    /// </summary>
    private static string GetFeatureDescription(RuntimeLanguageMember member, string manual, string language)
    {
        var isC = language.Equals("c", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(member.Description) && !IsImplementationDetail(member.Description, isC))
        {
            return member.Description.Trim();
        }

        if (!string.IsNullOrWhiteSpace(member.GeneratedCName))
        {
            foreach (var line in manual.Split('\n'))
            {
                // A row qualifies only if it starts with a pipe and contains the C name with exact
                // case.
                if (!line.StartsWith('|') || !line.Contains(member.GeneratedCName, StringComparison.Ordinal))
                {
                    continue;
                }

                // The leading pipe makes cells[0] empty, so cells[1] is the first column. For
                // example, "| a | b |" splits into "", "a", "b", "", which is four cells.
                // Separator rows such as "|---|:-:|" are skipped by the regex on cells[1].
                var cells = line.Split('|').Select(cell => cell.Trim()).ToArray();
                if (cells.Length >= 4 && !Regex.IsMatch(cells[1], "^[-: ]+$", RegexOptions.CultureInvariant))
                {
                    // Backticks are removed, and the non-empty cells after the first column are
                    // joined with "; ". The result is split into sentences after . ! or ?, and the
                    // flagged sentences are dropped. If every sentence is dropped, the search
                    // moves on to later rows.
                    var sentences = Regex.Split(
                            string.Join("; ", cells.Skip(2).Where(cell => cell.Length > 0).Select(cell =>
                                cell.Replace("`", string.Empty, StringComparison.Ordinal))),
                            @"(?<=[.!?])\s+")
                        .Where(sentence => !IsImplementationDetail(sentence, isC))
                        .ToArray();
                    if (sentences.Length > 0)
                    {
                        return string.Join(" ", sentences);
                    }
                }
            }
        }

        if (IsImplementationName(member))
        {
            // An empty string for a non-C language lets BuildExampleIntroduction skip the member.
            return isC ? "Provides a supported C runtime operation." : string.Empty;
        }

        // For example, the Function kind with the name Plot gives "Provides the function Plot."
        return $"Provides the {member.Kind.ToString().ToLowerInvariant()} {member.Name}.";
    }

    private static bool IsImplementationName(RuntimeLanguageMember member)
    {
        // A name counts as implementation when it has the "rb_" prefix or is identical to its own
        // C name.
        return member.Name.StartsWith("rb_", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(member.Name, member.GeneratedCName, StringComparison.Ordinal);
    }

    private static string PrepareLearnerText(string text, string language)
    {
        var isC = language.Equals("c", StringComparison.OrdinalIgnoreCase);
        // The text is split at whitespace that follows terminal punctuation, and flagged sentences
        // are rejoined with single spaces.
        var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
            .Where(sentence => !IsImplementationDetail(sentence, isC));
        return string.Join(" ", sentences);
    }

    /// <summary>
    /// Walks the manual line by line and skips the bodies of code fences. A table is hidden from
    /// its first row that mentions "Generated C" or "C API" until the next blank line. Top-level
    /// titles and the Example and API headings are dropped. Table rows are kept whole, and other
    /// lines are filtered sentence by sentence.
    /// </summary>
    private static string PrepareLearnerNotes(string manual, string language)
    {
        var lines = new List<string>();
        var inExample = false;
        var suppressImplementationTable = false;
        var isC = language.Equals("c", StringComparison.OrdinalIgnoreCase);
        foreach (var rawLine in manual.Split('\n'))
        {
            // The text is split only on \n, so a trailing \r from CRLF endings is stripped here.
            var line = rawLine.TrimEnd('\r');
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                // Each fence line flips the state and is itself never copied.
                inExample = !inExample;
                continue;
            }

            if (inExample)
            {
                continue;
            }

            if (line.StartsWith("|", StringComparison.Ordinal))
            {
                if (line.Contains("Generated C", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("C API", StringComparison.OrdinalIgnoreCase))
                {
                    suppressImplementationTable = true;
                }

                if (!suppressImplementationTable)
                {
                    lines.Add(line);
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line ends any hidden table and is kept as a paragraph break.
                suppressImplementationTable = false;
                lines.Add(string.Empty);
                continue;
            }

            if (line.StartsWith("# ", StringComparison.Ordinal) ||
                line.Equals("## Example", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("## API", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("## C API", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var learnerSentences = Regex.Split(line, @"(?<=[.!?])\s+").Where(
                sentence => !IsImplementationDetail(sentence, isC)).ToArray();
            if (learnerSentences.Length > 0)
            {
                lines.Add(string.Join(" ", learnerSentences));
            }
        }

        return string.Join(Environment.NewLine, lines).Trim();
    }

    private static bool IsImplementationDetail(string text, bool isC)
    {
        // The first checks apply to every language. For languages other than C, text is also
        // flagged if it contains "C API", the standalone word C or C11 in any case, or "rb_".
        return text.StartsWith("Maps to ", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("generated C", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("generated-C", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("runtime fragment", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("composed into the generated", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("native-language examples", StringComparison.OrdinalIgnoreCase) ||
               !isC && (text.Contains("C API", StringComparison.OrdinalIgnoreCase) ||
                   Regex.IsMatch(text, @"\bC(?:11)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                   text.Contains("rb_", StringComparison.Ordinal));
    }

    private static string GetLanguageName(string language)
    {
        // The match is case-sensitive, and unknown ids are shown exactly as given.
        return language switch
        {
            "basic" => "BASIC",
            "c" => "C",
            "pascal" => "Pascal",
            "plm-bounded" => "PL/M",
            "modula-2-bounded" => "Modula-2",
            "ratfor-c11" => "RATFOR",
            "awk-bounded" => "AWK",
            "compact-forth-79" => "Forth",
            "portable-b" => "B",
            "small-bcpl-block" => "BCPL",
            "fortran77-bounded" => "Fortran 77",
            "algol60-bounded" => "ALGOL 60",
            "cobol" => "COBOL",
            "javascript-procedural-c11" => "JavaScript",
            "lua-procedural-c11" => "Lua",
            "rexx-procedural-c11" => "Rexx",
            "tcl-procedural-c11" => "Tcl",
            "sql-c11-bounded" => "SQL",
            "lisp-integer-subset" => "Lisp",
            _ => language
        };
    }

    /// <summary>
    /// Returns the body of the first fenced block, ignoring the info string on the opening line.
    /// The lazy match stops at the first closing fence. A missing or blank block throws.
    /// </summary>
    public static string GetExample(IRuntimeCore core, string language)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        if (!core.LanguageBindings.ContainsKey(language))
        {
            throw new ArgumentException(
                $"Runtime core '{core.Definition.Name}' does not support language '{language}'.",
                nameof(language));
        }

        var example = ReadLanguageResource(core, "Examples", language, "code example");
        var match = Regex.Match(
            example,
            @"(?s)```[^\r\n]*\r?\n(?<code>.*?)```",
            RegexOptions.CultureInvariant);
        if (!match.Success || string.IsNullOrWhiteSpace(match.Groups["code"].Value))
        {
            throw new InvalidOperationException(
                $"Runtime core '{core.Definition.Name}' has an empty or malformed example resource for language '{language}'.");
        }

        return match.Groups["code"].Value.TrimEnd();
    }

    private static string ReadLanguageResource(
        IRuntimeCore core,
        string folder,
        string language,
        string description)
    {
        var assembly = core.GetType().Assembly;
        var suffix = $".{folder}.{language}.md";
        // The resource is found in the core's assembly by the case-insensitive suffix
        // ".{folder}.{language}.md". SingleOrDefault throws if more than one name has that suffix.
        var resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            throw new InvalidOperationException(
                $"Runtime core '{core.Definition.Name}' does not contain its embedded {description} resource for language '{language}'.");
        }

        using var stream = assembly.GetManifestResourceStream(resourceName) ??
                           throw new InvalidOperationException($"Embedded resource '{resourceName}' could not be opened.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Escapes pipes and backticks so a value cannot split a table cell or end a code span.
    /// </summary>
    private static string Escape(string value)
    {
        return value.Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("`", "\\`", StringComparison.Ordinal);
    }
}
