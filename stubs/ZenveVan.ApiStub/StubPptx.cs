// Stand-in for the product's API server (see README): writes a generated deck as a PPTX file with DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ZenveVan.ApiStub;

/// <summary>
/// A 16:9 presentation with one slide per generated slide: a title placeholder holding the slide's
/// title and a text box with its bullets; one master, one layout and a plain theme.
/// </summary>
public static class StubPptx
{
    public const string ContentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";

    private const long Width = 12192000;
    private const long Height = 6858000;

    public static byte[] Build(IReadOnlyList<StubSlide> slides)
    {
        using var stream = new MemoryStream();
        using (var doc = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
        {
            var presentationPart = doc.AddPresentationPart();
            var masterPart = presentationPart.AddNewPart<SlideMasterPart>("rId1");
            var layoutPart = masterPart.AddNewPart<SlideLayoutPart>("rId1");
            layoutPart.AddPart(masterPart, "rId1");
            masterPart.AddNewPart<ThemePart>("rId2").Theme = Theme();
            presentationPart.AddPart(masterPart.ThemePart!, "rId2");

            layoutPart.SlideLayout = new P.SlideLayout(
                new P.CommonSlideData(ShapeTree()) { Name = "Заголовок и текст" },
                new P.ColorMapOverride(new D.MasterColorMapping()));
            masterPart.SlideMaster = new P.SlideMaster(
                new P.CommonSlideData(ShapeTree(TitleShape(""))),
                new P.ColorMap
                {
                    Background1 = D.ColorSchemeIndexValues.Light1, Text1 = D.ColorSchemeIndexValues.Dark1,
                    Background2 = D.ColorSchemeIndexValues.Light2, Text2 = D.ColorSchemeIndexValues.Dark2,
                    Accent1 = D.ColorSchemeIndexValues.Accent1, Accent2 = D.ColorSchemeIndexValues.Accent2,
                    Accent3 = D.ColorSchemeIndexValues.Accent3, Accent4 = D.ColorSchemeIndexValues.Accent4,
                    Accent5 = D.ColorSchemeIndexValues.Accent5, Accent6 = D.ColorSchemeIndexValues.Accent6,
                    Hyperlink = D.ColorSchemeIndexValues.Hyperlink, FollowedHyperlink = D.ColorSchemeIndexValues.FollowedHyperlink
                },
                new P.SlideLayoutIdList(new P.SlideLayoutId { Id = 2147483649U, RelationshipId = "rId1" }),
                new P.TextStyles(new P.TitleStyle(), new P.BodyStyle(), new P.OtherStyle()));

            var slideIds = new P.SlideIdList();
            for (var i = 0; i < slides.Count; i++)
            {
                var slidePart = presentationPart.AddNewPart<SlidePart>($"rId{i + 3}");
                slidePart.AddPart(layoutPart, "rId1");
                slidePart.Slide = new P.Slide(
                    new P.CommonSlideData(ShapeTree(TitleShape(slides[i].Title), BulletsShape(slides[i].Bullets))),
                    new P.ColorMapOverride(new D.MasterColorMapping()));
                slideIds.Append(new P.SlideId { Id = (uint)(256 + i), RelationshipId = $"rId{i + 3}" });
            }

            presentationPart.Presentation = new P.Presentation(
                new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = "rId1" }),
                slideIds,
                new P.SlideSize { Cx = (int)Width, Cy = (int)Height },
                new P.NotesSize { Cx = Height, Cy = Width },
                new P.DefaultTextStyle());
        }
        return stream.ToArray();
    }

    private static P.ShapeTree ShapeTree(params OpenXmlElement[] shapes) =>
        new(new OpenXmlElement[]
        {
            new P.NonVisualGroupShapeProperties(
                new P.NonVisualDrawingProperties { Id = 1U, Name = "" },
                new P.NonVisualGroupShapeDrawingProperties(),
                new P.ApplicationNonVisualDrawingProperties()),
            new P.GroupShapeProperties(new D.TransformGroup())
        }.Concat(shapes));

    private static P.Shape TitleShape(string title) =>
        Shape(2U, "Заголовок", new P.PlaceholderShape { Type = P.PlaceholderValues.Title },
            457200, 274638, Width - 914400, 1143000,
            new D.Paragraph(new D.Run(new D.RunProperties { Language = "ru-RU", FontSize = 3600 }, new D.Text(title))));

    private static P.Shape BulletsShape(IEnumerable<string> bullets) =>
        Shape(3U, "Тезисы", null, 457200, 1600200, Width - 914400, Height - 2057400,
            bullets.Select(b => new D.Paragraph(
                new D.ParagraphProperties(new D.CharacterBullet { Char = "•" }) { LeftMargin = 342900, Indent = -342900 },
                new D.Run(new D.RunProperties { Language = "ru-RU", FontSize = 2000 }, new D.Text(b)))).ToArray());

    private static P.Shape Shape(uint id, string name, P.PlaceholderShape? placeholder, long x, long y, long cx, long cy, params D.Paragraph[] paragraphs)
    {
        var appProperties = new P.ApplicationNonVisualDrawingProperties();
        if (placeholder is not null)
            appProperties.Append(placeholder);
        return new P.Shape(
            new P.NonVisualShapeProperties(
                new P.NonVisualDrawingProperties { Id = id, Name = name },
                new P.NonVisualShapeDrawingProperties(new D.ShapeLocks { NoGrouping = true }),
                appProperties),
            new P.ShapeProperties(new D.Transform2D(new D.Offset { X = x, Y = y }, new D.Extents { Cx = cx, Cy = cy })),
            new P.TextBody(new OpenXmlElement[] { new D.BodyProperties { Wrap = D.TextWrappingValues.Square }, new D.ListStyle() }
                .Concat(paragraphs.Length > 0 ? paragraphs : [new D.Paragraph()])));
    }

    private static D.Theme Theme()
    {
        static D.SolidFill Fill() => new(new D.SchemeColor { Val = D.SchemeColorValues.PhColor });
        static D.Outline Line(int width) => new(Fill()) { Width = width };
        static T Color<T>(string rgb) where T : OpenXmlCompositeElement, new()
        {
            var color = new T();
            color.Append(new D.RgbColorModelHex { Val = rgb });
            return color;
        }
        static T Font<T>() where T : OpenXmlCompositeElement, new()
        {
            var font = new T();
            font.Append(new D.LatinFont { Typeface = "Calibri" }, new D.EastAsianFont { Typeface = "" }, new D.ComplexScriptFont { Typeface = "" });
            return font;
        }

        return new D.Theme(
            new D.ThemeElements(
                new D.ColorScheme(
                    Color<D.Dark1Color>("000000"), Color<D.Light1Color>("FFFFFF"),
                    Color<D.Dark2Color>("1F2A44"), Color<D.Light2Color>("E7E6E6"),
                    Color<D.Accent1Color>("4472C4"), Color<D.Accent2Color>("ED7D31"), Color<D.Accent3Color>("A5A5A5"),
                    Color<D.Accent4Color>("FFC000"), Color<D.Accent5Color>("5B9BD5"), Color<D.Accent6Color>("70AD47"),
                    Color<D.Hyperlink>("0563C1"), Color<D.FollowedHyperlinkColor>("954F72")) { Name = "ZenveVan" },
                new D.FontScheme(Font<D.MajorFont>(), Font<D.MinorFont>()) { Name = "ZenveVan" },
                new D.FormatScheme(
                    new D.FillStyleList(Fill(), Fill(), Fill()),
                    new D.LineStyleList(Line(9525), Line(25400), Line(38100)),
                    new D.EffectStyleList(new D.EffectStyle(new D.EffectList()), new D.EffectStyle(new D.EffectList()), new D.EffectStyle(new D.EffectList())),
                    new D.BackgroundFillStyleList(Fill(), Fill(), Fill())) { Name = "ZenveVan" }),
            new D.ObjectDefaults(),
            new D.ExtraColorSchemeList()) { Name = "ZenveVan" };
    }
}
