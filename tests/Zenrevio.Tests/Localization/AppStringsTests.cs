using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zenrevio.Tests.Localization;

public sealed class AppStringsTests
{
    private static readonly string[] Languages = ["en-US", "tr-TR"];

    [Fact]
    public void EveryKeyIsTranslatedInBothLanguages()
    {
        var root = FindRoot();
        var missing = new List<string>();
        foreach (var language in Languages)
        {
            var strings = Read(root, language);
            missing.AddRange(ReadList(root, "localization-keys.txt")
                .Select(line => line.Trim())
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
        var wrong = new List<string>();
        foreach (var language in Languages)
        {
            var strings = Read(root, language);
            foreach (var parts in ReadList(root, "localization-format-keys.txt").Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                var count = int.Parse(parts[1]);
                var value = strings.GetValueOrDefault(parts[0], string.Empty);
                var used = Regex.Matches(value.Replace("{{", string.Empty).Replace("}}", string.Empty), @"\{(\d+)(?:,-?\d+)?(?::[^{}]*)?\}")
                    .Select(match => int.Parse(match.Groups[1].Value)).Distinct().Order();
                if (!used.SequenceEqual(Enumerable.Range(0, count)) || !CanFormat(value, count))
                {
                    wrong.Add($"{language}: {parts[0]} = {value}");
                }
            }
        }

        Assert.Empty(wrong);
    }

    private static bool CanFormat(string value, int count)
    {
        try
        {
            _ = string.Format(value, Enumerable.Repeat<object>(1.5, count).ToArray());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static Dictionary<string, string> Read(string root, string language) =>
        XDocument.Load(Path.Combine(root, "003_ZenrevioApp", "src", "Zenrevio.App", "Resources", $"Strings.{language}.resx"))
            .Root!.Elements("data")
            .ToDictionary(data => (string)data.Attribute("name")!, data => (string?)data.Element("value") ?? string.Empty);

    private static IEnumerable<string> ReadList(string root, string name) =>
        File.ReadLines(Path.Combine(root, "..", "shared", "notes", name))
            .Where(line => line.Trim().Length > 0 && !line.StartsWith('#'));

    // The build output may live outside the repository (--artifacts-path), so the source path is the fallback.
    private static string FindRoot([CallerFilePath] string sourcePath = "")
    {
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
