/*
 * Extracts plain text from an attached file, choosing the reader by the lower-cased extension.
 * .txt and .md are read directly, while DOCX, PDF and RTF parsing runs through Task.Run. RTF goes
 * through an HTML step, and three generated regexes then turn block ends into line breaks, strip
 * the tags and collapse blank lines.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Generation;

/// <summary>
/// Простой текст прикреплённого файла: .docx (Open XML), .pdf (PdfPig), .rtf (RtfPipe), .txt и .md
/// как есть. Для .doc и прочих форматов бросает NotSupportedException — вызывающий показывает
/// предупреждение по этому файлу.
/// </summary>
public sealed partial class FileParser : IFileParser
{
    static FileParser()
    {
        // RTF ссылается на кодовые страницы Windows (например, 1251), которых нет в .NET по умолчанию.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public async Task<string> ParseFileAsync(string path, CancellationToken cancellationToken)
    {
        // ".PDF" and ".pdf" are treated alike; a path without an extension gives "" and reaches
        // the default branch.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".txt" or ".md" => await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false),
            ".docx" => await Task.Run(() => ReadDocx(path), cancellationToken).ConfigureAwait(false),
            ".pdf" => await Task.Run(() => ReadPdf(path, cancellationToken), cancellationToken).ConfigureAwait(false),
            ".rtf" => await Task.Run(() => ReadRtf(path), cancellationToken).ConfigureAwait(false),
            ".doc" => throw new NotSupportedException("формат .doc не поддерживается, сохраните файл как .docx"),
            _ => throw new NotSupportedException($"формат {extension} не поддерживается")
        };
    }

    private static string ReadDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null)
            return string.Empty;
        // InnerText joins the text of all runs and drops formatting; Descendants also reaches
        // paragraphs inside tables, and each becomes its own line.
        return string.Join('\n', body.Descendants<Paragraph>().Select(p => p.InnerText));
    }

    private static string ReadPdf(string path, CancellationToken cancellationToken)
    {
        using var document = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        }
        return text.ToString();
    }

    private static string ReadRtf(string path)
    {
        using var stream = File.OpenRead(path);
        var html = RtfPipe.Rtf.ToHtml(stream);
        // Block ends must be replaced before the tags are stripped, or paragraph boundaries would
        // vanish. Entities are decoded after that, so the text "&lt;b&gt;" survives as "<b>". A
        // run such as "a\n \n\nb" collapses to "a\nb".
        var withBreaks = BlockEnd().Replace(html, "\n");
        var text = WebUtility.HtmlDecode(Tag().Replace(withBreaks, string.Empty));
        return BlankLines().Replace(text, "\n").Trim();
    }

    [GeneratedRegex(@"</p>|</div>|</li>|</h\d>|<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnd();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\n\s*\n+")]
    private static partial Regex BlankLines();
}
