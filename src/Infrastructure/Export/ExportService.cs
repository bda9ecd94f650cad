/*
 * Renders a work either as a DOCX built in memory or as Markdown text, then writes it to the given
 * path after creating the target folder. For DOCX, WriteDocxAsync adds the styles part, then
 * AppendTitlePage and AppendText fill one Body in that order, and the section properties go last.
 * Line, Blank and TextRun build the single paragraphs and runs. Markdown carries the same title
 * data as a short header list above the raw text.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZENVEVAN.Core.Helpers;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Сохраняет работу: DOCX (титульный лист по данным вуза, студента и преподавателя, затем текст;
/// строки «# …» и «## …» становятся заголовками) или Markdown. PDF не поддерживается.
/// </summary>
public sealed class ExportService : IExportService
{
    /// <summary>
    /// Set in the document defaults for the ASCII, high-ANSI, complex-script and East Asian font
    /// slots, so Cyrillic and Latin text both use it.
    /// </summary>
    private const string FontName = "Times New Roman";

    public async Task ExportAsync(string path, ExportFormat format, Student student, Teacher teacher, WorkRequest workRequest, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // GetFullPath resolves a relative path against the current directory, so a bare file name
        // still yields a folder; GetDirectoryName gives null for a root path, which the check
        // skips.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        // Any format other than Docx and Markdown, Pdf included, falls to default and throws; the
        // folder has already been created by then.
        switch (format)
        {
            case ExportFormat.Docx:
                await WriteDocxAsync(path, student, teacher, workRequest, text).ConfigureAwait(false);
                break;
            case ExportFormat.Markdown:
                await File.WriteAllTextAsync(path, BuildMarkdown(student, teacher, workRequest, text), Encoding.UTF8).ConfigureAwait(false);
                break;
            default:
                throw new NotSupportedException("Сохранение в PDF недоступно: выберите DOCX или Markdown.");
        }
    }

    /// <summary>Упаковывает готовый DOCX в ZIP рядом с ним и возвращает путь к архиву.</summary>
    public async Task<string> ExportToZipAsync(string docxPath, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the extension changes, so the archive lands next to the document: a\work.docx
        // becomes a\work.zip.
        var zipPath = Path.ChangeExtension(docxPath, ".zip");
        // Task.Run only honours the token before the work starts; once CreateArchive runs it is
        // not interrupted.
        await Task.Run(() => GenerationZipExporter.CreateArchive(zipPath, docxPath, []), cancellationToken).ConfigureAwait(false);
        return zipPath;
    }

    private static async Task WriteDocxAsync(string path, Student student, Teacher teacher, WorkRequest work, string text)
    {
        // The package is assembled in memory first, so an exception while building leaves any
        // existing file at path untouched.
        using var buffer = new MemoryStream();
        // This using must end before the copy: disposing the WordprocessingDocument flushes the
        // parts into buffer, and copying inside the block would write an incomplete package.
        using (var document = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // The styles part supplies the Heading1 and Heading2 ids used by AppendText, plus the
            // font, size and spacing defaults.
            main.AddNewPart<StyleDefinitionsPart>().Styles = BuildStyles();

            var body = new Body();
            AppendTitlePage(body, student, teacher, work);
            // The section properties appended next must stay the body's last child in
            // WordprocessingML. Their sizes are in twentieths of a point, so Header and Footer 708
            // sit about 1.25 cm from the edge.
            AppendText(body, text);
            // A4, поля по ГОСТ 7.32: слева 3 см, справа 1,5 см, сверху и снизу 2 см.
            body.Append(new SectionProperties(
                new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1701U, Right = 851U, Header = 708U, Footer = 708U, Gutter = 0U }));
            main.Document = new Document(body);
        }

        // Rewind, or CopyToAsync would start at the end and write an empty file.
        buffer.Position = 0;
        // FileMode.Create truncates an existing file, and FileShare.None keeps other handles off
        // it until the copy ends.
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await buffer.CopyToAsync(file).ConfigureAwait(false);
    }

    /// <summary>
    /// Lines with a blank source field are skipped, except the work type, which falls back to
    /// "Работа", and the theme, which is always written.
    /// </summary>
    private static void AppendTitlePage(Body body, Student student, Teacher teacher, WorkRequest work)
    {
        if (!string.IsNullOrWhiteSpace(work.UniversityName))
            body.Append(Line(work.UniversityName, JustificationValues.Center, bold: true));
        if (!string.IsNullOrWhiteSpace(work.FacultyName))
            body.Append(Line(work.FacultyName, JustificationValues.Center));

        body.Append(Blank(), Blank(), Blank());
        var workType = string.IsNullOrWhiteSpace(work.WorkType) ? "Работа" : work.WorkType.Trim();
        // "32" is in half-points, 16 pt against the 14 pt default.
        body.Append(Line(workType.ToUpperInvariant(), JustificationValues.Center, bold: true, sizeHalfPoints: "32"));
        if (!string.IsNullOrWhiteSpace(work.Discipline))
            body.Append(Line($"по дисциплине «{work.Discipline.Trim()}»", JustificationValues.Center));
        body.Append(Line($"на тему: «{work.Theme.Trim()}»", JustificationValues.Center, bold: true));
        body.Append(Blank(), Blank(), Blank());

        if (!string.IsNullOrWhiteSpace(student.FullName))
        {
            // With Group "101" the line reads "Выполнил(а): <name>, группа 101". The direction
            // line lives inside this block, so it is dropped when the student's name is blank.
            var group = string.IsNullOrWhiteSpace(student.Group) ? "" : $", группа {student.Group.Trim()}";
            body.Append(Line($"Выполнил(а): {student.FullName.Trim()}{group}", JustificationValues.Right));
            if (!string.IsNullOrWhiteSpace(student.Direction))
                body.Append(Line($"Направление: {student.Direction.Trim()}", JustificationValues.Right));
        }
        if (!string.IsNullOrWhiteSpace(teacher.FullName))
        {
            // The trailing space separates position and name: "Проверил(а): доцент <name>".
            var position = string.IsNullOrWhiteSpace(teacher.Position) ? "" : teacher.Position.Trim() + " ";
            body.Append(Line($"Проверил(а): {position}{teacher.FullName.Trim()}", JustificationValues.Right));
        }

        body.Append(Blank(), Blank());
        var city = string.IsNullOrWhiteSpace(work.City) ? "" : work.City.Trim() + " ";
        // The year comes from the local clock at export time; a blank City leaves the year alone.
        body.Append(Line($"{city}{DateTime.Now.Year}", JustificationValues.Center));
        // A paragraph holding only a page break ends the title page, so the text starts on a new
        // page.
        body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
    }

    private static void AppendText(Body body, string text)
    {
        // Splitting on '\n' and trimming '\r' handles LF and CRLF alike; whitespace-only lines are
        // dropped, so no empty paragraphs appear.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith('#'))
            {
                // Level counts the leading '#': "# Введение" becomes Heading1, while "## Глава"
                // and "### Итоги" both become Heading2. A line of only '#' has an empty heading
                // and is dropped.
                var level = line.TakeWhile(c => c == '#').Count();
                var heading = line.TrimStart('#').Trim();
                if (heading.Length > 0)
                    body.Append(new Paragraph(
                        new ParagraphProperties(new ParagraphStyleId { Val = level == 1 ? "Heading1" : "Heading2" }),
                        TextRun(heading)));
            }
            else
            {
                // A 709-twip first-line indent is about 1.25 cm, and the text is justified to both
                // margins.
                body.Append(new Paragraph(
                    new ParagraphProperties(
                        new Indentation { FirstLine = "709" },
                        new Justification { Val = JustificationValues.Both }),
                    TextRun(line)));
            }
        }
    }

    /// <summary>
    /// Unlike the DOCX title page, the Markdown header writes no Direction and no City.
    /// </summary>
    private static string BuildMarkdown(Student student, Teacher teacher, WorkRequest work, string text)
    {
        var md = new StringBuilder();
        md.Append("# ").AppendLine(work.Theme.Trim()).AppendLine();
        var workType = string.IsNullOrWhiteSpace(work.WorkType) ? "Работа" : work.WorkType.Trim();
        md.Append("**").Append(workType).Append("**");
        if (!string.IsNullOrWhiteSpace(work.Discipline))
            md.Append(" по дисциплине «").Append(work.Discipline.Trim()).Append('»');
        md.AppendLine().AppendLine();

        if (!string.IsNullOrWhiteSpace(work.UniversityName))
            md.Append("- Вуз: ").AppendLine(work.UniversityName.Trim());
        if (!string.IsNullOrWhiteSpace(work.FacultyName))
            md.Append("- Факультет: ").AppendLine(work.FacultyName.Trim());
        if (!string.IsNullOrWhiteSpace(student.FullName))
        {
            md.Append("- Студент: ").Append(student.FullName.Trim());
            if (!string.IsNullOrWhiteSpace(student.Group))
                md.Append(", группа ").Append(student.Group.Trim());
            md.AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(teacher.FullName))
            md.Append("- Преподаватель: ").AppendLine($"{teacher.Position} {teacher.FullName}".Trim());

        md.AppendLine().AppendLine("---").AppendLine();
        // Line endings become LF and outer whitespace is trimmed; '#' headings pass through
        // unchanged.
        md.AppendLine(text.Replace("\r\n", "\n").Trim());
        return md.ToString();
    }

    /// <summary>
    /// RunProperties are added only when they are needed; PrependChild puts them before the text,
    /// where WordprocessingML requires them.
    /// </summary>
    private static Paragraph Line(string text, JustificationValues alignment, bool bold = false, string? sizeHalfPoints = null)
    {
        var run = TextRun(text);
        if (bold || sizeHalfPoints is not null)
        {
            var properties = new RunProperties();
            if (bold)
                properties.Append(new Bold());
            if (sizeHalfPoints is not null)
                properties.Append(new FontSize { Val = sizeHalfPoints });
            run.PrependChild(properties);
        }
        return new Paragraph(new ParagraphProperties(new Justification { Val = alignment }), run);
    }

    private static Paragraph Blank() => new();

    /// <summary>
    /// Preserve keeps leading, trailing and repeated spaces that Word would otherwise collapse.
    /// </summary>
    private static Run TextRun(string text) =>
        new(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    private static Styles BuildStyles()
    {
        var docDefaults = new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new RunFonts { Ascii = FontName, HighAnsi = FontName, ComplexScript = FontName, EastAsia = FontName },
                new FontSize { Val = "28" },
                new Languages { Val = "ru-RU" })),
            new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                new SpacingBetweenLines { After = "0", Line = "360", LineRule = LineSpacingRuleValues.Auto })));

        return new Styles(
            docDefaults,
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                // As the default style, Normal applies to every paragraph without a style id.
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            },
            HeadingStyle("Heading1", "heading 1", 0),
            HeadingStyle("Heading2", "heading 2", 1));
    }

    /// <summary>
    /// Based on Normal, headings inherit the 14 pt font and add bold. KeepNext holds a heading on
    /// the same page as the paragraph after it. Spacing is 12 pt before and 6 pt after. Level 0 is
    /// centred and level 1 left-aligned.
    /// </summary>
    private static Style HeadingStyle(string id, string name, int outlineLevel) =>
        new(
            new StyleName { Val = name },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new PrimaryStyle(),
            new StyleParagraphProperties(
                new KeepNext(),
                new SpacingBetweenLines { Before = "240", After = "120" },
                new Justification { Val = outlineLevel == 0 ? JustificationValues.Center : JustificationValues.Left },
                new OutlineLevel { Val = outlineLevel }),
            new StyleRunProperties(new Bold()))
        {
            Type = StyleValues.Paragraph,
            StyleId = id
        };
}
