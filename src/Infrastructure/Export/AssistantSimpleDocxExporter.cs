/*
 * Writes an assistant report as a .docx file built in memory with the OpenXML SDK. The document
 * gets its own style and numbering parts and a body with a Title paragraph. For each section the
 * body gets a Heading1, the parsed paragraph text and bullet items, and A4 page settings come
 * last. The buffer is copied to disk only after the package has been closed, so a file is written
 * only when building succeeds.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Простой DOCX-отчёт ассистента: заголовок документа, затем по каждому разделу подзаголовок,
/// абзацы текста и маркированный список. Строки текста в стиле Markdown ("# …", "- …")
/// становятся подзаголовками и пунктами списка.
/// </summary>
public static class AssistantSimpleDocxExporter
{
    /// <summary>
    /// BulletParagraph and BuildBulletNumbering share this numbering instance id. Changing only one
    /// of them would point bullets at a numbering instance that does not exist.
    /// </summary>
    private const int BulletNumberingId = 1;
    private const string FontName = "Calibri";

    public static async Task ExportAsync(string path, string title, IReadOnlyList<AssistantReportSection> sections)
    {
        using var buffer = new MemoryStream();
        // Disposing the document at the end of this block saves the package into buffer. Reading
        // buffer before then would give an incomplete file.
        using (var document = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // The body uses the style ids Title, Heading1, Heading2 and ListParagraph, so each
            // must exist in BuildStyles.
            main.AddNewPart<StyleDefinitionsPart>().Styles = BuildStyles();
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = BuildBulletNumbering();

            var body = new Body();
            body.Append(StyledParagraph(title, "Title"));

            foreach (var section in sections)
            {
                if (!string.IsNullOrWhiteSpace(section.Heading))
                    body.Append(StyledParagraph(section.Heading.Trim(), "Heading1"));

                if (!string.IsNullOrWhiteSpace(section.Paragraph))
                    AppendText(body, section.Paragraph);

                // The pattern skips a null Bullets list, and blank bullet strings are filtered
                // out.
                if (section.Bullets is { Count: > 0 } bullets)
                {
                    foreach (var bullet in bullets.Where(b => !string.IsNullOrWhiteSpace(b)))
                        body.Append(BulletParagraph(bullet.Trim()));
                }
            }

            // A4 с полями 2 см.
            body.Append(new SectionProperties(
                new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin
                {
                    Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U,
                    Header = 708U, Footer = 708U, Gutter = 0U
                }));

            // The section properties were appended after all content because the body's sectPr
            // must be its last child.
            main.Document = new Document(body);
        }

        // The buffer is rewound so CopyToAsync starts at the first byte instead of where writing
        // stopped.
        buffer.Position = 0;
        // FileMode.Create overwrites an existing file, and FileShare.None keeps others from
        // opening it during the copy.
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await buffer.CopyToAsync(file).ConfigureAwait(false);
    }

    /// <summary>Многострочный текст: пустые строки пропускаются, "#" — подзаголовок, "- "/"* " — пункт списка.</summary>
    private static void AppendText(Body body, string text)
    {
        // Example: "# Plan\n- step one\ntext" gives a Heading2 "Plan", a bullet "step one" and a
        // plain paragraph "text".
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0)
                continue;

            // Any number of leading # marks gives the same Heading2 level, and a line made only of
            // # characters is dropped.
            if (line.StartsWith('#'))
            {
                var heading = line.TrimStart('#').Trim();
                if (heading.Length > 0)
                    body.Append(StyledParagraph(heading, "Heading2"));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                // The two-character marker is cut off; "-text" without a space after the dash
                // stays a plain paragraph.
                body.Append(BulletParagraph(line[2..].Trim()));
            }
            else
            {
                body.Append(new Paragraph(TextRun(line)));
            }
        }
    }

    private static Paragraph StyledParagraph(string text, string styleId) =>
        new(new ParagraphProperties(new ParagraphStyleId { Val = styleId }), TextRun(text));

    private static Paragraph BulletParagraph(string text) =>
        new(
            new ParagraphProperties(
                new ParagraphStyleId { Val = "ListParagraph" },
                new NumberingProperties(
                    new NumberingLevelReference { Val = 0 },
                    new NumberingId { Val = BulletNumberingId })),
            TextRun(text));

    /// <summary>
    /// Preserve keeps repeated spaces inside the text, which would otherwise collapse to one.
    /// </summary>
    private static Run TextRun(string text) =>
        new(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    private static Numbering BuildBulletNumbering()
    {
        // One level-0 bullet level: the text is indented 720 twips, and the marker hangs 360 twips
        // to the left of it.
        var level = new Level(
            new StartNumberingValue { Val = 1 },
            new NumberingFormat { Val = NumberFormatValues.Bullet },
            new LevelText { Val = "•" },
            new LevelJustification { Val = LevelJustificationValues.Left },
            new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" }))
        {
            LevelIndex = 0
        };

        var abstractNum = new AbstractNum(
            new MultiLevelType { Val = MultiLevelValues.HybridMultilevel },
            level)
        {
            AbstractNumberId = 0
        };

        var instance = new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = BulletNumberingId };
        return new Numbering(abstractNum, instance);
    }

    private static Styles BuildStyles()
    {
        // Sizes are in half-points, so "22" is 11 pt. Spacing is in twentieths of a point, so
        // After "120" is 6 pt. Line "276" with Auto means 276/240, or 1.15 lines.
        var docDefaults = new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new RunFonts { Ascii = FontName, HighAnsi = FontName, ComplexScript = FontName, EastAsia = FontName },
                new FontSize { Val = "22" },
                new Languages { Val = "ru-RU" })),
            new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                new SpacingBetweenLines { After = "120", Line = "276", LineRule = LineSpacingRuleValues.Auto })));

        // Normal is the default paragraph style, and every other style here is based on it, so the
        // defaults above apply to all of them.
        return new Styles(
            docDefaults,
            new Style(
                new StyleName { Val = "Normal" },
                new PrimaryStyle())
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            },
            HeadingStyle("Title", "Title", sizeHalfPoints: "40", before: "0", after: "240", outlineLevel: null),
            HeadingStyle("Heading1", "heading 1", sizeHalfPoints: "28", before: "240", after: "120", outlineLevel: 0),
            HeadingStyle("Heading2", "heading 2", sizeHalfPoints: "24", before: "180", after: "80", outlineLevel: 1),
            new Style(
                new StyleName { Val = "List Paragraph" },
                new BasedOn { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(
                    new SpacingBetweenLines { After = "60" },
                    new Indentation { Left = "720" }))
            {
                Type = StyleValues.Paragraph,
                StyleId = "ListParagraph"
            });
    }

    private static Style HeadingStyle(string id, string name, string sizeHalfPoints, string before, string after, int? outlineLevel)
    {
        // KeepNext keeps a heading on the same page as the paragraph that follows it.
        var paragraphProperties = new StyleParagraphProperties(
            new KeepNext(),
            new SpacingBetweenLines { Before = before, After = after });
        // Title passes null and gets no outline level, while Heading1 and Heading2 get outline
        // levels 0 and 1.
        if (outlineLevel is { } levelValue)
            paragraphProperties.Append(new OutlineLevel { Val = levelValue });

        return new Style(
            new StyleName { Val = name },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new PrimaryStyle(),
            paragraphProperties,
            new StyleRunProperties(
                new Bold(),
                new FontSize { Val = sizeHalfPoints }))
        {
            Type = StyleValues.Paragraph,
            StyleId = id
        };
    }
}
