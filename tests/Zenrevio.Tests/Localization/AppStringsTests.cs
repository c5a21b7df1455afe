using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zenrevio.Tests.Localization;

public sealed class AppStringsTests
{
    private static readonly string[] Languages = ["en-US", "tr-TR"];
    /// <summary>
    /// Only literal word-character keys are found; a key built at run time is not scanned.
    /// </summary>
    private static readonly Regex CodeLookup = new(@"(?:\b[Ll]ocalization\[|\bText\()""(\w+)""[\])]");
    private static readonly Regex XamlLookup = new(@"\{Binding \[(\w+)\]");
    /// <summary>
    /// Matches {0}, {1,-10} and {2:N1}: an index with an optional alignment and format.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:,-?\d+)?(?::[^{}]*)?\}");

    [Fact]
    public void EveryKeyIsTranslatedInBothLanguages()
    {
        var root = FindRoot();
        // The en-US keys are added so that a key present only in the resources must still exist in
        // tr-TR.
        var keys = ScanLookups(root).Union(Read(root, "en-US").Keys).ToList();
        var missing = new List<string>();
        foreach (var language in Languages)
        {
            var strings = Read(root, language);
            missing.AddRange(keys
                .Where(key => !strings.ContainsKey(key))
                .Select(key => $"{language}: {key} is missing"));
            missing.AddRange(strings.Where(pair => string.IsNullOrWhiteSpace(pair.Value)).Select(pair => $"{language}: {pair.Key} is empty"));
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void FormatStringsUseExactlyTheirArguments()
    {
        var root = FindRoot();
        var formats = Read(root, "en-US")
            .Select(pair => (pair.Key, Count: Placeholders(pair.Value).Count()))
            .Where(format => format.Count > 0)
            .ToList();
        var wrong = new List<string>();
        foreach (var language in Languages)
        {
            var strings = Read(root, language);
            foreach (var (key, count) in formats)
            {
                var value = strings.GetValueOrDefault(key, string.Empty);
                // Indices must be exactly 0 to count-1. For example, if en-US has "{0} of {1}",
                // tr-TR must use {0} and {1} and nothing else.
                if (!Placeholders(value).SequenceEqual(Enumerable.Range(0, count)) || !CanFormat(value, count))
                {
                    wrong.Add($"{language}: {key} = {value}");
                }
            }
        }

        Assert.Empty(wrong);
    }

    private static bool CanFormat(string value, int count)
    {
        try
        {
            // A double fits numeric format specifiers, so only a malformed string throws.
            _ = string.Format(value, Enumerable.Repeat<object>(1.5, count).ToArray());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static Dictionary<string, string> Read(string root, string language) =>
        XDocument.Load(Path.Combine(root, "src", "Zenrevio.App", "Resources", $"Strings.{language}.resx"))
            .Root!.Elements("data")
            .ToDictionary(data => (string)data.Attribute("name")!, data => (string?)data.Element("value") ?? string.Empty);

    private static IEnumerable<int> Placeholders(string value) =>
        Placeholder.Matches(value.Replace("{{", string.Empty).Replace("}}", string.Empty))
            .Select(match => int.Parse(match.Groups[1].Value)).Distinct().Order();

    // The literal keys the App looks up: Localization["Key"] and Text("Key") in code, {Binding [Key], ...} in XAML.
    private static IEnumerable<string> ScanLookups(string root) =>
        Directory.EnumerateFiles(Path.Combine(root, "src", "Zenrevio.App"), "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs") || path.EndsWith(".xaml"))
            .SelectMany(path => (path.EndsWith(".cs") ? CodeLookup : XamlLookup).Matches(File.ReadAllText(path)))
            .Select(match => match.Groups[1].Value)
            .Distinct();

    // The build output may live outside the repository (--artifacts-path), so the source path is the fallback.
    private static string FindRoot([CallerFilePath] string sourcePath = "")
    {
        // The build output folder is tried before the source file's folder.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourcePath)! })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "Zenrevio.sln")))
                {
                    return directory.FullName;
                }
            }
        }

        throw new DirectoryNotFoundException("Zenrevio.sln was not found.");
    }
}
