// Stand-in for the product's API server (see README): the AI text stand-in's reading of a document — its sentences, headings and key terms.
using System.Text.RegularExpressions;

namespace ZenveVan.ApiStub;

/// <summary>
/// What the AI stand-in "understands" of a text: its sentences, the lines that look like headings
/// (with the text under each) and its most frequent long words as key terms. Results of the study
/// tools are composed from these, so different documents give different results.
/// </summary>
public sealed partial class StubStudyText
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "которые", "который", "которая", "которое", "которых", "которой", "котором", "поэтому", "однако",
        "является", "являются", "например", "других", "другие", "другой", "больше", "только", "данной",
        "данный", "данная", "данные", "данных", "потому", "сейчас", "всегда", "каждый", "каждой", "также",
        "своего", "своей", "нужно", "должен", "должны", "можно", "необходимо", "which", "their", "there",
        "these", "about", "would", "should", "because", "through"
    };

    public string Text { get; }
    public List<string> Sentences { get; } = [];
    public List<string> Headings { get; } = [];
    /// <summary>Text under each heading, by heading.</summary>
    public Dictionary<string, string> Sections { get; } = [];
    /// <summary>Key terms, most frequent first, with their number of uses.</summary>
    public List<(string Term, int Count)> Terms { get; } = [];

    private StubStudyText(string text)
    {
        Text = text;
        var body = new List<string>();
        string? current = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = Squash(raw.Trim().TrimStart('#').Trim());
            if (line.Length == 0)
                continue;
            if (IsHeading(line))
            {
                current = line.TrimEnd(':');
                if (!Sections.ContainsKey(current))
                {
                    Headings.Add(current);
                    Sections[current] = "";
                }
                continue;
            }
            body.Add(line);
            if (current is not null)
                Sections[current] = (Sections[current] + " " + line).Trim();
        }

        foreach (var sentence in SentenceSplit().Split(string.Join(" ", body)))
            if (WordCount(sentence) >= 4)
                Sentences.Add(sentence.Trim());

        var forms = new Dictionary<string, Dictionary<string, int>>();
        foreach (Match m in WordPattern().Matches(text))
        {
            var word = m.Value.ToLowerInvariant();
            if (word.Length < 6 || StopWords.Contains(word))
                continue;
            var stem = word[..Math.Min(word.Length, 7)];
            forms.TryAdd(stem, []);
            forms[stem][word] = forms[stem].GetValueOrDefault(word) + 1;
        }
        foreach (var group in forms.Values.OrderByDescending(g => g.Values.Sum()).Take(8))
            Terms.Add((group.MaxBy(f => f.Value).Key, group.Values.Sum()));
    }

    public static StubStudyText Of(string text) => new(text.Replace("\r", ""));

    public int Words => WordCount(Text);

    public static int WordCount(string text) => WordPattern().Matches(text).Count;

    /// <summary>The first sentence that uses the term (matched by its stem), or null.</summary>
    public string? SentenceAbout(string term)
    {
        var stem = term[..Math.Min(term.Length, 7)];
        return Sentences.FirstOrDefault(s => s.Contains(stem, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first sentence under the heading, or one that uses its longest word.</summary>
    public string? SentenceUnder(string heading)
    {
        var section = Sections.GetValueOrDefault(heading) ?? "";
        var first = SentenceSplit().Split(section).FirstOrDefault(s => WordCount(s) >= 4);
        if (first is not null)
            return first.Trim();
        var longest = WordPattern().Matches(heading).Select(m => m.Value).MaxBy(w => w.Length);
        return longest is null ? null : SentenceAbout(longest);
    }

    /// <summary>Sentences spread evenly over the document.</summary>
    public List<string> Spread(int count) =>
        Sentences.Count <= count
            ? [.. Sentences]
            : Enumerable.Range(0, count).Select(i => Sentences[i * Sentences.Count / count]).ToList();

    /// <summary>
    /// A speech of about <paramref name="words"/> words: the opening, the document's sentences in
    /// order (read again with a connective if the document is shorter), then the closing.
    /// </summary>
    public string Speech(string opening, int words, string closing)
    {
        var parts = new List<string> { opening };
        var count = WordCount(opening) + WordCount(closing);
        for (var i = 0; count < words && Sentences.Count > 0; i++)
        {
            var sentence = Sentences[i % Sentences.Count];
            if (i >= Sentences.Count)
                sentence = "Подчеркну ещё раз: " + char.ToLowerInvariant(sentence[0]) + sentence[1..];
            parts.Add(sentence);
            count += WordCount(sentence);
        }
        parts.Add(closing);
        return string.Join(" ", parts);
    }

    /// <summary>First words of a sentence, for quoting.</summary>
    public static string Quote(string sentence, int words = 12)
    {
        var all = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return all.Length <= words ? sentence : string.Join(" ", all.Take(words)) + "…";
    }

    private static bool IsHeading(string line) =>
        line.Length is >= 3 and <= 90 && WordCount(line) <= 12 && char.IsLetterOrDigit(line[0])
        && !".,;!?".Contains(line[^1]) && WordPattern().IsMatch(line);

    private static string Squash(string line) => Whitespace().Replace(line, " ");

    [GeneratedRegex(@"\p{L}[\p{L}\-]*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"(?<=[.!?…])\s+")]
    private static partial Regex SentenceSplit();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
