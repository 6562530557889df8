using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Reads <c>ReadMe.txt</c> from the patch root: the bilingual description/installation blocks and
/// the prerequisite (dependencies) list the patch declares. A missing file is not an error - it
/// simply yields <see cref="PatchReadMe.Empty"/>.
/// </summary>
public sealed class PatchReadMeReader
{
    private const string ReadMeFileName = "ReadMe.txt";

    private readonly IFileSystem fileSystem;

    public PatchReadMeReader(IFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
    }

    /// <summary>Read ReadMe.txt from the given patch root and extract its sections.</summary>
    public PatchReadMe Read(string patchRoot)
    {
        var path = fileSystem.Path.Combine(patchRoot, ReadMeFileName);
        // A missing readme is a normal case; every section of the result is then null or empty
        // rather than the call failing.
        if (!fileSystem.File.Exists(path))
        {
            return PatchReadMe.Empty;
        }

        string content;

        try
        {
            content = fileSystem.File.ReadAllText(path);
        }
        catch
        {
            return PatchReadMe.Empty;
        }

        var (descGerman, descEnglish) = ExtractBilingual(content, "description");
        var (instGerman, instEnglish) = ExtractBilingual(content, "installation");

        return new PatchReadMe(descGerman, descEnglish, instGerman, instEnglish, ExtractPrerequisites(content));
    }

    private static IReadOnlyList<string> ExtractPrerequisites(string content)
    {
        var section = ExtractSection(content, "dependencies");
        if (section is null)
        {
            return [];
        }

        // Only lines starting with "-" count as prerequisites; each is trimmed and HTML-decoded,
        // and entries that end up blank are dropped.
        return Regex.Matches(section, @"^-[ \t]*(.+)$", RegexOptions.Multiline)
            .Select(m => Clean(m.Groups[1].Value))
            .Where(s => s.Length > 0)
            .ToList();
    }

    private static (string? German, string? English) ExtractBilingual(string content, string tag)
    {
        var block = ExtractSection(content, tag);
        if (block is null)
        {
            return (null, null);
        }

        // A block has the shape "DE\n<german text>\nEN\n<english text>". The English text runs to the
        // end of the block (the closing tag), so everything after the "EN" marker is captured - not
        // just the first paragraph.
        var bilingual = Regex.Match(
            block,
            @"^DE\r?\n(.*?)(?=\r?\nEN\r?\n)\r?\nEN\r?\n(.*?)$",
            RegexOptions.Singleline);
        // A block without both the "DE" and "EN" markers in that order yields neither language,
        // not a partial result.
        if (!bilingual.Success)
        {
            return (null, null);
        }

        // Whitespace-only text becomes null, so callers can test each language with a plain null
        // check.
        return (NullIfEmpty(Clean(bilingual.Groups[1].Value)), NullIfEmpty(Clean(bilingual.Groups[2].Value)));
    }

    private static string? ExtractSection(string content, string tag)
    {
        // The lazy capture stops at the first closing tag, so a repeated section only yields its
        // first occurrence; the opening tag must be followed by a line break.
        var tagMatch = Regex.Match(content, $"<{tag}>\\s*\\r?\\n(.*?)</{tag}>", RegexOptions.Singleline);
        return tagMatch.Success ? tagMatch.Groups[1].Value : null;
    }

    private static string Clean(string value)
    {
        // Trimming happens before decoding, so whitespace written as an entity survives at the
        // ends.
        return WebUtility.HtmlDecode(value.Trim());
    }

    private static string? NullIfEmpty(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
