/*
 * Runs Redactor end to end on PDFs built in a per-test TestFolder. Each test checks the output
 * name, the medium's fields, usage counts, rendered pixels, content streams and progress messages.
 * Every test builds documents with zones through TestProcess.Document and
 * AbbyyRedactionTests.Zone, calls Execute, then opens the result with several PDF libraries.
 * Progress is reported synchronously into _messages, so the messages can be searched as soon as
 * Execute returns. Dispose deletes the folder.
 */
using Aspose.Pdf;
using CEActRedaction.Settings;
using CECommon;
using CECommon.Structures;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CEActRedaction.Tests
{
    public class RedactorEndToEndTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and message
        /// list.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();
        private readonly List<ProgressMessage> _messages = new List<ProgressMessage>();

        [Fact]
        public void WholeDocumentRedactionWritesATaggedOutputWithBoxesAndMetadata()
        {
            // The two pages have swapped sizes, so the check below shows that each page keeps its
            // own size.
            var source = _folder.Pdf("contract.pdf", [(144, 72), (72, 144)]);
            var document = TestProcess.Document(source, AbbyyRedactionTests.Zone(0, 0.1, 0.1, 0.5, 0.5));
            document.UserFileName = "Contract.pdf";
            var process = new TestProcess(document);

            // A resolution of 72 makes one image pixel equal one PDF point, so pixel positions
            // match page coordinates.
            Assert.True(Execute(process, new RedactionSettings { ProducerAlt = "Archive", Resolution = 72 }));

            var medium = document.Media[0];
            // The whole-document path writes the output beside the source with a "_red" suffix;
            // both the unmodified and the unredacted names keep pointing at the source.
            Assert.Equal(_folder.File("contract_red.pdf"), medium.FileName);
            Assert.Equal((source, source, 2), (medium.FileNameUnmodified, medium.FileNameUnredacted, medium.PageCount));
            Assert.Equal((RecognitionExportTypes.SearchablePdfApplied, true, true), (medium.RecognitionExportType, medium.IsPdfRegenerated, medium.IsGenerated));
            // Usage is reported once for the document, as the pair (2, 2) for two pages.
            Assert.Equal([(2, 2)], process.Usage);
            using (var output = new Document(medium.FileName))
            {
                Assert.True(output.IsPdfUaCompliant);
                // The title is UserFileName without its extension ("Contract.pdf" gives
                // "Contract"), and the producer comes from ProducerAlt.
                Assert.Equal(("Contract", "Archive"), (output.Info.Title, output.Info.Producer));
                Assert.Equal([(144d, 72d), (72d, 144d)], output.Pages.Select(p => (p.MediaBox.Width, p.MediaBox.Height)));
            }

            var image = AbbyyRedactionTests.ReadImage(medium.FileName, out _);
            Assert.True(image.IsWhite(30, 20));
            Assert.False(image.IsWhite(130, 60));
            // The refusal ground is drawn as a text-show operator in the page content.
            Assert.Contains("(5.1.2e) Tj", FoxitWriterTests.Content(medium.FileName, out _));
            // Only the source and the output remain, so no intermediate files are left in the
            // folder.
            Assert.Equal([source, medium.FileName], Directory.GetFiles(_folder.Path).Order(StringComparer.Ordinal));
        }

        [Fact]
        public void WholeDocumentTextLayerLeavesOutTheZonesAndTheirDescriptionsGoToTheNearestTaggedText()
        {
            string[] lines = ["Patient file page 1", "Name: Johanna Vermeulen", "Address: Kerkstraat 12, Utrecht", "Diagnosis: nothing remarkable"];
            // Four 24-point text lines start at y 740 and step down by 50; the two zones lie over
            // the second and third lines.
            var source = _folder.RawPdf("patient.pdf", string.Empty, "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 4 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>",
                TestFolder.Stream(string.Empty, string.Concat(lines.Select((p, i) => $"BT /F1 24 Tf 72 {740 - 50 * i} Td ({p}) Tj ET\n"))));
            var document = TestProcess.Document(source, AbbyyRedactionTests.Zone(0, 0.245, 0.155, 0.38, 0.038), AbbyyRedactionTests.Zone(0, 0.285, 0.215, 0.43, 0.037));

            Assert.True(Execute(new TestProcess(document), new RedactionSettings { RefusalGroundPrefix = "Art." }));

            using (var reader = Docnet.Core.DocLib.Instance.GetDocReader(document.Media[0].FileName, new Docnet.Core.Models.PageDimensions(1)))
            using (var page = reader.GetPageReader(0))
            {
                var text = page.GetText();
                Assert.Contains("Patient file page 1", text);
                Assert.Contains("Diagnosis: nothing remarkable", text);
                Assert.DoesNotContain("Johanna", text);
                Assert.DoesNotContain("Kerkstraat", text);
            }

            var content = FoxitWriterTests.Content(document.Media[0].FileName, out _);
            var alternates = System.Text.RegularExpressions.Regex.Matches(content, @"/MCID (\d+) /Alt <([0-9A-F]+)>")
                .Select(p => (p.Groups[1].Value, System.Text.Encoding.Latin1.GetString(Convert.FromHexString(p.Groups[2].Value))));
            // Each zone's alternate text keeps the visible label before it and appends the prefix
            // "Art." plus the ground. The hex strings are decoded as Latin-1 to compare them.
            Assert.Equal([("1", "Name: Art. 5.1.2e"), ("2", "Address: Art. 5.1.2e")], alternates);
        }

        [Fact]
        public void SplitMergeRedactionKeepsPageOrderScrubsOcrAndMarksTheOutput()
        {
            var source = _folder.Pdf("scan.pdf", [(100, 100), (200, 100), (300, 100)]);
            var document = TestProcess.Document(source, AbbyyRedactionTests.Zone(1, 0.1, 0.1, 0.3, 0.3));
            var inside = new OcrWord { Left = 0.15, Top = 0.15, Width = 0.1, Height = 0.1, Text = "Jansen" };
            var outside = new OcrWord { Left = 0.6, Top = 0.15, Width = 0.1, Height = 0.1, Text = "tenant" };
            // Page 0 has no zone, so its line must survive. On page 1, the line holding both words
            // must lose only the word under the zone, and the line holding only that word must
            // disappear.
            document.Media[0].OcrResults.Add(new OcrResult
            {
                Pages =
                [
                    new OcrPage { PageIndex = 0, Lines = [new OcrLine { PageIndex = 0, Text = "Jansen", Words = [CECommon.Helpers.ObjectCopier.Clone(inside)] }] },
                    new OcrPage { PageIndex = 1, Lines = [new OcrLine { PageIndex = 1, Text = "Jansen tenant", Words = [inside, outside] }, new OcrLine { PageIndex = 1, Text = "Jansen", Words = [CECommon.Helpers.ObjectCopier.Clone(inside)] }] }
                ]
            });
            // Marking index 1 for high-quality export makes the middle page render at a higher
            // resolution (833 pixels wide for 200 points) and be reported as "page 2".
            document.Media[0].ValidationPages.Add(new ValidationPage { Index = 1, IsHighQualityExport = true });
            var process = new TestProcess(document);

            // With three pages and a page limit of 3, the split-merge path runs, because the
            // message shows the comparison is >=. That path writes a "_redfb" output.
            Assert.True(Execute(process, new RedactionSettings { FallbackTriggerPageLimit = 3, Resolution = 72 }));

            var medium = document.Media[0];
            Assert.Equal(_folder.File("scan_redfb.pdf"), medium.FileName);
            Assert.Equal(RecognitionExportTypes.SearchablePdfApplied, medium.RecognitionExportType);
            Assert.Equal([(3, 3)], process.Usage);
            var outputPages = PdfReader.Open(medium.FileName, PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
            Assert.Equal([100d, 200d, 300d], outputPages.Select(p => p.MediaBox.Width));
            // The first and last pages, rendered at 72, have image widths equal to their point
            // widths.
            Assert.Equal([100, 833, 300], outputPages.Select(p => p.Resources.Elements.GetDictionary("/XObject")!.Elements.GetDictionary("/Im0")!.Elements.GetInteger("/Width")));
            Assert.Contains(_messages, p => p.Message == "Applying ABBYY split redaction without PDF/UA in high quality: page 2");
            var pages = medium.OcrResults[0].Pages;
            Assert.Equal("Jansen", Assert.Single(pages[0].Lines).Text);
            Assert.Equal("tenant", Assert.Single(pages[1].Lines).Text);
            Assert.Contains(_messages, p => p.Message.Contains("fallback trigger hit for scan.pdf: page count 3 >= 3"));
            Assert.Equal([source, medium.FileName], Directory.GetFiles(_folder.Path).Order(StringComparer.Ordinal));
        }

        [Fact]
        public void RotatedPageIsRedactedAsItIsShown()
        {
            // The left half of the unrotated page is black; shown turned by 90°, that is the top half.
            var source = _folder.Pdf("rotated.pdf", [(595, 842)], "1 g", "0 g 0 0 297.5 842 re f", p => p.Pages[0].Rotate = 90);
            var document = TestProcess.Document(source, AbbyyRedactionTests.Zone(0, 0.1, 0.1, 0.3, 0.3));

            Assert.True(Execute(new TestProcess(document), new RedactionSettings { Resolution = 72 }));

            var image = AbbyyRedactionTests.ReadImage(document.Media[0].FileName, out var page);
            // The rendered image is 842 by 595, which is the page as shown after its rotation, not
            // as stored.
            Assert.Equal((842, 595), (image.Width, image.Height));
            // Either form is accepted: the rotation kept on an unrotated box, or the rotation
            // baked into a swapped box.
            Assert.Equal((842d, 595d), page.Rotate % 180 == 0 ? (page.MediaBox.Width, page.MediaBox.Height) : (page.MediaBox.Height, page.MediaBox.Width));
            Assert.True(image.IsWhite(210, 150));
            Assert.False(image.IsWhite(600, 150));
            Assert.True(image.IsWhite(600, 450));
            var text = System.Text.RegularExpressions.Regex.Match(FoxitWriterTests.Content(document.Media[0].FileName, out _), @"1 0 0 1 ([\d.]+) ([\d.]+) Tm \(5.1.2e\)");
            Assert.InRange(double.Parse(text.Groups[1].Value), 84.2, 90);
            Assert.InRange(double.Parse(text.Groups[2].Value), 520, 535.5);
        }

        [Fact]
        public void DocumentThatFailsIsIgnoredOnlyWhenAllowedAndOthersExist()
        {
            var notes = _folder.File("notes.txt");
            File.WriteAllText(notes, "not a pdf");
            var good = _folder.Pdf("good.pdf", [(100, 100)]);
            var process = new TestProcess(TestProcess.Document(notes), TestProcess.Document(good, AbbyyRedactionTests.Zone(0, 0.1, 0.1, 0.2, 0.2)));

            // A non-PDF input fails the whole run unless ignoring is allowed.
            var error = Assert.Throws<Exception>(() => Execute(process, new RedactionSettings()));
            Assert.Equal("Redaction can only be applied to PDF input.", error.Message);

            process.IgnoreErrorDocuments = true;
            Assert.True(Execute(process, new RedactionSettings()));
            // The failed document is marked Ignored, with the error text as its note, while the
            // good one is still redacted.
            Assert.Equal((DocumentState.DocumentStates.Ignored, "Redaction can only be applied to PDF input."), (process.Documents[0].DocumentState.State, process.Documents[0].DocumentState.Note));
            Assert.Equal(_folder.File("good_red.pdf"), process.Documents[1].Media[0].FileName);

            var alone = new TestProcess(TestProcess.Document(notes)) { IgnoreErrorDocuments = true };
            // Ignoring does not help when the failed document is the only one, so the run still
            // throws.
            Assert.Throws<Exception>(() => Execute(alone, new RedactionSettings()));
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// A new Redactor is built for each run with the shared synchronous progress sink and no
        /// cancellation.
        /// </summary>
        private bool Execute(TestProcess process, RedactionSettings settings)
            => new Redactor(new SynchronousProgress(_messages), 5, CancellationToken.None).Execute(process, settings, null!);
    }
}
