/*
 * Checks FoxitZoneDescriptionWriter on small PDFs. Each zone becomes a flattened box form, drawn
 * as an artifact with its description text over it and placed by the page as shown after /Rotate.
 * Descriptions also go into the /Alt of nearby tagged text, and metadata is scrubbed. Results are
 * read back three ways: from the content stream by Content, from a box form by Appearance, and as
 * pixels by Render and Pixel at one pixel per point.
 */
using System.Text;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Redaction.Engines;
using CEActRedaction.Settings;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CEActRedaction.Tests
{
    public class FoxitWriterTests : IDisposable
    {
        /// <summary>
        /// Marked content ids 0 to 2 on a 200 x 100 pt page: Hello at (10, 80), World at (10, 40)
        /// and Again at (150, 40).
        /// </summary>
        private const string TaggedContent =
            "/P <</MCID 0>> BDC BT /F1 10 Tf 1 0 0 1 10 80 Tm (Hello) Tj ET EMC " +
            "/P <</MCID 1>> BDC BT /F1 10 Tf 1 0 0 1 10 40 Tm (World) Tj ET EMC " +
            "/P <</MCID 2>> BDC BT /F1 10 Tf 1 0 0 1 150 40 Tm (Again) Tj ET EMC";

        private readonly TestFolder _folder = new TestFolder();

        [Fact]
        public void ZonesGetFlattenedBoxesWithTheirDescriptionsOverThem()
        {
            var file = _folder.Pdf("page.pdf", [(200, 100)], "1 g");
            // Zone values are page fractions, so the first covers x 20 to 100 and 20 to 40 pt
            // down. A blank description still gets a box but no text. The third zone starts at 1.5
            // page widths and is dropped.
            var zones = new List<RemovalZone>
            {
                Zone(0.1, 0.2, 0.4, 0.2, "5.1.2e"),
                Zone(0.6, 0.6, 0.2, 0.2, " "),
                Zone(1.5, 0.1, 0.2, 0.2, "off the page")
            };

            new FoxitZoneDescriptionWriter(new RedactionSettings()).Write(file, zones);

            var content = Content(file, out var page);
            var forms = Regex.Matches(content, @"/Artifact <<>> BDC q (/FxAnnot\d) Do Q EMC");
            Assert.Equal(2, forms.Count);
            // The description is set in 6 pt Helvetica just inside the box, at x = 21 for a box
            // starting at 20.
            Assert.Matches(@"/Artifact <<>> BDC q 0 0 0 rg BT (/FxHelv0) 6 Tf 1 0 0 1 21 \S+ Tm \(5\.1\.2e\) Tj ET Q EMC", content);
            Assert.DoesNotContain("off the page", content);
            Assert.Equal("/Helvetica", page.Resources.Elements.GetDictionary("/Font")!.Elements.GetDictionary("/FxHelv0")!.Elements.GetName("/BaseFont"));
            // Flattening must leave /Annots missing or empty.
            Assert.Null(page.Elements.GetArray("/Annots") is { Elements.Count: > 0 } ? page : null);
            Assert.Equal([file], Directory.GetFiles(_folder.Path));
            var image = Render(file, out var width);
            // The default fill is grey, 191 per channel, inside the zone at (40, 30); (190, 10)
            // outside it stays white.
            Assert.Equal((191, 191, 191), Pixel(image, width, 40, 30));
            Assert.Equal((255, 255, 255), Pixel(image, width, 190, 10));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(90)]
        [InlineData(180)]
        [InlineData(270)]
        [InlineData(90, 100)]
        public void BoxesLandOnTheZoneAsThePageIsShown(int rotation, int boxOrigin = 0)
        {
            // With boxOrigin 100 the MediaBox starts at (100, 100), and the box must still land by
            // the same fractions.
            var file = _folder.Pdf("rotated.pdf", [(200, 100)], "1 g", change: p =>
            {
                p.Pages[0].Elements.SetInteger("/Rotate", rotation);
                p.Pages[0].MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(boxOrigin, boxOrigin), new PdfSharp.Drawing.XPoint(boxOrigin + 200, boxOrigin + 100));
            });
            var settings = new RedactionSettings { FillColor = RedactionZoneColor.Red, BorderColor = RedactionZoneColor.None };

            new FoxitZoneDescriptionWriter(settings).Write(file, [Zone(0.1, 0.2, 0.3, 0.3, "5.1.2e")]);

            var image = Render(file, out var width);
            var height = image.Length / 4 / width;
            Assert.Equal(rotation % 180 == 0 ? 200 : 100, width);
            // Rotations of 90 and 270 show the page as 100 wide. On the page as shown, the zone
            // spans 0.1 to 0.4 across and 0.2 to 0.5 down, so (0.2, 0.42) is red, while points 0.5
            // across or 0.6 down stay white.
            Assert.Equal((255, 0, 0), Pixel(image, width, (int)(width * 0.2), (int)(height * 0.42)));
            Assert.Equal((255, 255, 255), Pixel(image, width, (int)(width * 0.5), (int)(height * 0.35)));
            Assert.Equal((255, 255, 255), Pixel(image, width, (int)(width * 0.2), (int)(height * 0.6)));
            Assert.Contains("(5.1.2e) Tj", Content(file, out _));
        }

        [Fact]
        public void DescriptionGoesIntoTheAltOfTheNearestTaggedTextOnly()
        {
            var file = Tagged();
            // The first zone, x 34 to 54 and 10 to 20 pt down, sits by Hello, whose baseline is 20
            // pt down. The second lies between World and Again, and the third is far from all
            // text.
            var zones = new List<RemovalZone>
            {
                Zone(0.17, 0.1, 0.1, 0.1, "5.1.2e"),
                Zone(0.5, 0.5, 0.1, 0.1, "ambiguous"),
                Zone(0.6, 0.1, 0.1, 0.1, "distant")
            };

            new FoxitZoneDescriptionWriter(new RedactionSettings { RefusalGroundPrefix = " Art. " }).Write(file, zones);

            // /Alt values are hex strings, decoded as Latin-1 for the comparison.
            var alts = Regex.Matches(Content(file, out _), @"/MCID (\d) /Alt <([0-9A-F]+)>")
                .ToDictionary(p => p.Groups[1].Value, p => Encoding.Latin1.GetString(Convert.FromHexString(p.Groups[2].Value)));
            // The prefix keeps its spaces: "Hello" + " Art. " + "5.1.2e".
            Assert.Equal("Hello Art. 5.1.2e", Assert.Single(alts, p => p.Key == "0").Value);
            Assert.Single(alts);
        }

        [Fact]
        public void BorderColourIsUsedUnlessNone()
        {
            var bordered = _folder.Pdf("bordered.pdf", [(200, 100)], "1 g");
            var borderless = _folder.Pdf("borderless.pdf", [(200, 100)], "1 g");

            new FoxitZoneDescriptionWriter(new RedactionSettings { FillColor = RedactionZoneColor.Red, BorderColor = RedactionZoneColor.Blue }).Write(bordered, [Zone(0.1, 0.1, 0.5, 0.5, " ")]);
            new FoxitZoneDescriptionWriter(new RedactionSettings { FillColor = RedactionZoneColor.Yellow, BorderColor = RedactionZoneColor.None }).Write(borderless, [Zone(0.1, 0.1, 0.5, 0.5, " ")]);

            // A border insets the rectangle by half the 1 pt line. The zone at x 20, y 100 - (10 +
            // 50) = 40, size 100 x 50, becomes 20.5 40.5 99 49, filled and stroked by B. Without a
            // border, the plain rectangle is filled by f.
            Assert.Equal("1 0 0 rg 0 0 1 RG 1 w 20.5 40.5 99 49 re B", Appearance(bordered));
            Assert.Equal("1 1 0 rg 20 40 100 50 re f", Appearance(borderless));
        }

        [Fact]
        public void MetadataIsScrubbedDownToTheProducerAndAllowedKeys()
        {
            var xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" " +
                      "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmpMM=\"http://ns.adobe.com/xap/1.0/mm/\" xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\" " +
                      "xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" dc:language=\"nl\" pdfuaid:part=\"1\" xmpMM:DocumentID=\"uuid:1\" xmp:CreatorTool=\"Scanner\">" +
                      "<dc:title><rdf:Alt><rdf:li>Secret</rdf:li></rdf:Alt></dc:title></rdf:Description></rdf:RDF></x:xmpmeta>";
            // Objects are numbered from 1 in the order given, as the references 2 0 R to 5 0 R
            // assume; the second argument adds trailer entries.
            var file = _folder.RawPdf("meta.pdf", "/Info 5 0 R",
                "<</Type/Catalog/Pages 2 0 R/Metadata 4 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]>>",
                TestFolder.Stream("/Type/Metadata/Subtype/XML", xmp),
                "<</Title(Secret)/Author(Someone)/Producer(Scanner)/Custom(x)>>");

            new FoxitZoneDescriptionWriter(new RedactionSettings { ProducerAlt = "Archive" }).Write(file, []);

            using var result = new Aspose.Pdf.Document(file);
            // Producer and CreatorTool both become ProducerAlt, the language and PDF/UA part
            // survive, and the title and DocumentID are removed.
            Assert.Equal(["Archive", "Archive", "nl", "1", null, null], new[] { "pdf:Producer", "xmp:CreatorTool", "dc:language", "pdfuaid:part", "dc:title", "xmpMM:DocumentID" }
                .Select(p => result.Metadata[p]?.ToString()));
            var info = PdfReader.Open(file, PdfDocumentOpenMode.Import).Info.Elements;
            Assert.Equal(("Archive", false, false, false), (info.GetString("/Producer"), info.ContainsKey("/Title"), info.ContainsKey("/Author"), info.ContainsKey("/Custom")));
        }

        [Fact]
        public void FileThatDoesNotLoadThrowsItsError()
        {
            var file = _folder.File("broken.pdf");
            File.WriteAllText(file, "not a pdf");

            var error = Assert.Throws<Exception>(() => new FoxitZoneDescriptionWriter(new RedactionSettings()).Write(file, []));

            Assert.Equal($"The PDFDoc [{file}] Error: e_ErrFormat", error.Message);
            // The failed load leaves no _desc.pdf output behind.
            Assert.False(File.Exists(_folder.File("broken_desc.pdf")));
        }

        public void Dispose() => _folder.Dispose();

        private string Tagged()
            => _folder.RawPdf("tagged.pdf", string.Empty,
                "<</Type/Catalog/Pages 2 0 R/MarkInfo<</Marked true>>>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Resources<</Font<</F1 5 0 R>>>>/Contents 4 0 R>>",
                TestFolder.Stream(string.Empty, TaggedContent),
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>");

        private static RemovalZone Zone(double left, double top, double width, double height, string text)
            => new RemovalZone { Line = AbbyyRedactionTests.Zone(0, left, top, width, height, text) };

        internal static string Content(string file, out PdfPage page)
        {
            // Assumes /Contents is one stream, not an array; UnfilteredValue decodes it, and
            // Latin-1 maps each byte to one character.
            page = PdfReader.Open(file, PdfDocumentOpenMode.Import).Pages[0];
            return Encoding.Latin1.GetString(page.Elements.GetDictionary("/Contents")!.Stream.UnfilteredValue);
        }

        private static string Appearance(string file)
        {
            Content(file, out var page);
            var form = page.Resources.Elements.GetDictionary("/XObject")!.Elements.GetDictionary("/FxAnnot0")!;
            return Encoding.Latin1.GetString(form.Stream.UnfilteredValue);
        }

        private static byte[] Render(string file, out int width)
        {
            // A scale of 1 renders at 72 dpi, one pixel per point, as BGRA rows.
            using var reader = DocLib.Instance.GetDocReader(file, new PageDimensions(1d));
            using var page = reader.GetPageReader(0);
            width = page.GetPageWidth();
            return page.GetImage();
        }

        private static (int, int, int) Pixel(byte[] bgra, int width, int x, int y)
        {
            var offset = (y * width + x) * 4;
            var alpha = bgra[offset + 3];
            // Blends each channel onto white by its alpha and returns RGB order; for example, grey
            // 128 at alpha 128 gives (128 * 128 + 255 * 127) / 255 = 191.
            int OnWhite(byte value) => (value * alpha + 255 * (255 - alpha)) / 255;
            return (OnWhite(bgra[offset + 2]), OnWhite(bgra[offset + 1]), OnWhite(bgra[offset]));
        }
    }
}
