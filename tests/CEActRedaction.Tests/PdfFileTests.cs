/*
 * Exercises Redactor's file-level helpers, mostly private ones reached through Private.CallStatic.
 * They cover page splitting and merging, output naming, fallback triggers, page-size checks,
 * backup raster resolution, title and metadata cleanup, PDF/UA checks, password handling, catalog
 * version repair and source colour detection. Reflection wraps anything thrown in
 * TargetInvocationException, so the error tests read InnerException. Test PDFs come from
 * TestFolder, either built from page sizes or assembled from raw objects numbered from 1 in order.
 */
using System.Text;
using Aspose.Pdf;
using CEActRedaction.Settings;
using CECommon;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CEActRedaction.Tests
{
    public class PdfFileTests : IDisposable
    {
        private readonly TestFolder _folder = new TestFolder();

        [Fact]
        public void SplitWritesOnePageFilesThatMergeBackInOrder()
        {
            // The pages differ only in width, 100, 300 and 500 pt, so the merged page order can be
            // checked by width.
            var source = _folder.Pdf("report.pdf", [(100, 200), (300, 400), (500, 600)]);
            var cleanup = new List<string>();

            // Each split file is also added to the cleanup list, in the same order as the returned
            // paths.
            var split = (List<string>)Private.CallStatic(typeof(Redactor), "SplitPdfPages", source, cleanup)!;
            var merged = _folder.File("report_redfb.pdf");
            Private.CallStatic(typeof(Redactor), "MergePdfPages", split, merged);

            // Split files take the source name plus _s and a 1-based page number.
            Assert.Equal(["report_s1.pdf", "report_s2.pdf", "report_s3.pdf"], split.Select(Path.GetFileName));
            Assert.Equal(split, cleanup);
            Assert.Equal(1, PdfReader.Open(split[1], PdfDocumentOpenMode.Import).PageCount);
            var pages = PdfReader.Open(merged, PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>();
            Assert.Equal([100d, 300d, 500d], pages.Select(p => p.MediaBox.Width));
            // Merging an empty list throws.
            Assert.Throws<System.Reflection.TargetInvocationException>(() => Private.CallStatic(typeof(Redactor), "MergePdfPages", new List<string>(), merged));
        }

        /// <summary>
        /// The suffix is _red, or _redfb for fallback output. An existing _red or _redfb ending is
        /// replaced rather than extended and is matched without regard to case. A matching ending
        /// is kept as written, so report_REDFB stays upper case.
        /// </summary>
        [Theory]
        [InlineData("/in/report.pdf", false, "/in/report_red.pdf")]
        [InlineData("/in/report.pdf", true, "/in/report_redfb.pdf")]
        [InlineData("/in/report_red.pdf", false, "/in/report_red.pdf")]
        [InlineData("/in/report_red.pdf", true, "/in/report_redfb.pdf")]
        [InlineData("/in/report_redfb.pdf", false, "/in/report_red.pdf")]
        [InlineData("/in/report_REDFB.pdf", true, "/in/report_REDFB.pdf")]
        public void OutputNamesNeverCompoundTheirSuffix(string source, bool fallback, string expected)
            => Assert.Equal(expected, Private.CallStatic(typeof(Redactor), "BuildRedactionOutputFileName", source, fallback));

        [Fact]
        public void FallbackTriggersOnPageCountAndFileSizeWithTheirReasons()
        {
            // Two pages of 100 pt. kilobytes is the file size rounded up to whole KB, the unit the
            // reason text uses.
            var source = _folder.Pdf("big.pdf", [(100, 100), (100, 100)]);
            var document = TestProcess.Document(source);
            var kilobytes = (int)Math.Ceiling(new FileInfo(source).Length / 1024d);

            // The page limit triggers at equality, 2 pages >= 2, but not against a limit of 3.
            Assert.Equal("page count 2 >= 2", Trigger(document, new RedactionSettings { FallbackTriggerPageLimit = 2 }));
            Assert.Null(Trigger(document, new RedactionSettings { FallbackTriggerPageLimit = 3 }));
            // The count comes from the workflow document's media entry, not from the file, so
            // setting it to 5 trips the limit of 3. With both limits hit, the two reasons are
            // joined by "; ".
            document.Media[0].PageCount = 5;
            Assert.Equal($"page count 5 >= 3; file size {kilobytes} KB >= 1 KB",
                Trigger(document, new RedactionSettings { FallbackTriggerPageLimit = 3, FallBackTriggerFileSize = 1 }));
            // A size limit one KB above the file does not trigger, and the default page limit does
            // not fire on 5 pages.
            Assert.Null(Trigger(document, new RedactionSettings { FallBackTriggerFileSize = kilobytes + 1 }));
            document.Media[0].FileName = _folder.File("missing.pdf");
            // When the media file is missing, nothing triggers, not even a page limit of 1.
            Assert.Null(Trigger(document, new RedactionSettings { FallbackTriggerPageLimit = 1 }));
        }

        [Fact]
        public void PageSizesMayDifferByFivePointsOrBeSwapped()
        {
            var source = _folder.Pdf("sizes.pdf", [(595, 842), (842, 595)]);
            var close = _folder.Pdf("close.pdf", [(598, 838), (595, 842)]);
            var wrong = _folder.Pdf("wrong.pdf", [(601, 842), (842, 595)]);
            var shorter = _folder.Pdf("shorter.pdf", [(595, 842)]);
            var sizes = Private.CallStatic(typeof(Redactor), "GetPdfPageSizes", source);

            // close.pdf passes. Its first page, 598 x 838, is within 5 pt of 595 x 842 on each
            // side (3 and 4). Its second page, 595 x 842, matches the reference 842 x 595 swapped.
            Private.CallStatic(typeof(Redactor), "VerifyPageSizes", close, sizes);
            // 601 differs from 595 by 6, one point over the tolerance. The error names the 1-based
            // page and both sizes in points.
            var changed = Assert.Throws<System.Reflection.TargetInvocationException>(() => Private.CallStatic(typeof(Redactor), "VerifyPageSizes", wrong, sizes));
            Assert.Equal("ABBYY redaction output page 1 changed size from 595x842pt to 601x842pt.", changed.InnerException!.Message);
            var count = Assert.Throws<System.Reflection.TargetInvocationException>(() => Private.CallStatic(typeof(Redactor), "VerifyPageSizes", shorter, sizes));
            Assert.Contains("page count changed from 2 to 1", count.InnerException!.Message);
        }

        [Fact]
        public void BackupRasterResolutionFollowsTheFullPageImageAndThePixelCap()
        {
            // A 100 x 50 pixel 8-bit grey image of 5000 bytes is drawn twice: as Im0 across the
            // whole 144 x 72 pt page, and as Im1 in a 20 x 10 pt box, where it would be 360 dpi.
            var image = TestFolder.Stream("/Type/XObject/Subtype/Image/Width 100/Height 50/ColorSpace/DeviceGray/BitsPerComponent 8", new string('\x80', 5000));
            var scanned = _folder.RawPdf("scanned.pdf", string.Empty,
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 144 72]/Resources<</XObject<</Im0 4 0 R/Im1 4 0 R>>>>/Contents 5 0 R>>",
                image,
                TestFolder.Stream(string.Empty, "q 144 0 0 72 0 0 cm /Im0 Do Q q 20 0 0 10 0 0 cm /Im1 Do Q"));
            var huge = _folder.Pdf("huge.pdf", [(14400, 100)]);

            // The full-page Im0 has 100 pixels over 2 inches, which is 50 dpi and below the 300
            // cap. With a cap of 40, the cap wins over the image's 50.
            Assert.Equal(50, Private.CallStatic(typeof(Redactor), "GetBackupRasterResolutionDpi", scanned, 300));
            Assert.Equal(40, Private.CallStatic(typeof(Redactor), "GetBackupRasterResolutionDpi", scanned, 40));
            // The huge page is 14400 pt, or 200 inches, wide. At 300 dpi it would be 60000 pixels
            // across, so the result drops to 160 dpi, or 32000 pixels.
            Assert.Equal(160, Private.CallStatic(typeof(Redactor), "GetBackupRasterResolutionDpi", huge, 300));
        }

        [Fact]
        public void TitleUpdateResetsMetadataAndRemovesAnnotationsAndEmbeddedFiles()
        {
            var xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                      "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmpMM=\"http://ns.adobe.com/xap/1.0/mm/\" " +
                      "xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" pdfuaid:part=\"1\" xmp:CreateDate=\"2020-01-02T03:04:05Z\">" +
                      "<dc:language><rdf:Bag><rdf:li>nl-NL</rdf:li></rdf:Bag></dc:language><dc:title><rdf:Alt><rdf:li>Secret title</rdf:li></rdf:Alt></dc:title>" +
                      "<xmpMM:DocumentID>uuid:1</xmpMM:DocumentID></rdf:Description></rdf:RDF></x:xmpmeta>";
            // The source carries an Info dictionary, XMP, a text annotation, an unused form
            // XObject and an embedded file, which the update must clear or rewrite.
            var file = _folder.RawPdf("meta.pdf", "/Info 7 0 R",
                "<</Type/Catalog/Pages 2 0 R/Metadata 6 0 R/Names<</EmbeddedFiles<</Names[(a.txt) 8 0 R]>>>>>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]/Annots[4 0 R]/Resources<</XObject<</Unused 5 0 R>>>>>>",
                "<</Type/Annot/Subtype/Text/Rect[0 0 10 10]/Contents(note)>>",
                TestFolder.Stream("/Type/XObject/Subtype/Form/BBox[0 0 1 1]", "0 0 1 1 re f"),
                TestFolder.Stream("/Type/Metadata/Subtype/XML", xmp),
                "<</Title(Secret title)/Author(Someone)/CreationDate(D:20200102030405Z)/Custom(x)>>",
                "<</Type/Filespec/F(a.txt)>>");
            // The title is the user file name trimmed and without its extension, so " Contract
            // 12.PDF " gives "Contract 12". ProducerAlt is trimmed too.
            var document = new WorkflowDocument { UserFileName = " Contract 12.PDF " };

            Redactor.UpdatePdfTitleAndRemoveAnnotationLayers(document, file, new RedactionSettings { ProducerAlt = " Archive " });

            using var result = new Document(file);
            Assert.Equal(("Contract 12", "Archive", "Archive"), (result.Info.Title, result.Info.Producer, result.Info.Creator));
            // The creation date is kept, both in Info and as xmp:CreateDate, as are the language
            // and PDF/UA part; DocumentID is dropped.
            Assert.Equal(new DateTime(2020, 1, 2), result.Info.CreationDate.Date);
            Assert.Equal(["Contract 12", "Archive", "Archive", "nl-NL", "2020-01-02T03:04:05Z", "1", null],
                new[] { "dc:title", "pdf:Producer", "xmp:CreatorTool", "dc:language", "xmp:CreateDate", "pdfuaid:part", "xmpMM:DocumentID" }
                    .Select(p => result.Metadata[p]?.ToString()));
            Assert.Equal((0, 0), (result.Pages[1].Annotations.Count, result.EmbeddedFiles.Count));
            // The raw bytes are checked so that the old Author value and the unused resource are
            // gone from the file, not just unlinked.
            var raw = Encoding.Latin1.GetString(File.ReadAllBytes(file));
            Assert.DoesNotContain("Someone", raw);
            Assert.DoesNotContain("/Unused", raw);
            // No temporary file is left beside the result.
            Assert.Single(Directory.GetFiles(_folder.Path));
        }

        [Fact]
        public void PdfUaVerificationNeedsTheFileAndItsClaims()
        {
            var plain = _folder.Pdf("plain.pdf", [(100, 100)]);
            var claims = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" " +
                         "xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\"><pdfuaid:part>1</pdfuaid:part></rdf:Description></rdf:RDF></x:xmpmeta>";
            // tagged.pdf has MarkInfo Marked, a structure tree root and a pdfuaid:part claim in
            // its XMP, and it passes. plain.pdf has none of these and fails with a plain
            // Exception. A missing path throws FileNotFoundException.
            var tagged = _folder.RawPdf("tagged.pdf", string.Empty,
                "<</Type/Catalog/Pages 2 0 R/MarkInfo<</Marked true>>/StructTreeRoot 4 0 R/Metadata 5 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]>>",
                "<</Type/StructTreeRoot/K[]>>",
                TestFolder.Stream("/Type/Metadata/Subtype/XML", claims));

            Private.CallStatic(typeof(Redactor), "VerifyPdfUa", tagged);
            Assert.IsType<Exception>(Assert.Throws<System.Reflection.TargetInvocationException>(() => Private.CallStatic(typeof(Redactor), "VerifyPdfUa", plain)).InnerException);
            Assert.IsType<FileNotFoundException>(Assert.Throws<System.Reflection.TargetInvocationException>(() => Private.CallStatic(typeof(Redactor), "VerifyPdfUa", _folder.File("none.pdf"))).InnerException);
        }

        [Fact]
        public void UserPasswordPdfIsRetriedOnceThenFailsWithItsPasswordError()
        {
            var source = _folder.Pdf("locked.pdf", [(100, 100)], change: p => p.SecuritySettings.UserPassword = "user");
            var messages = new List<ProgressMessage>();
            var process = new TestProcess(TestProcess.Document(source));

            // With a user password, Execute reports the protection error once for the first try
            // and once for the retry, then throws InvalidPasswordException.
            var error = Assert.Throws<InvalidPasswordException>(() =>
                new Redactor(new SynchronousProgress(messages), 1, CancellationToken.None).Execute(process, new RedactionSettings(), null!));

            // The protection check also finds this error when it is wrapped as an inner exception.
            Assert.True(PdfProtectionFallback.IsPdfProtectionException(new Exception("wrapped", error)));
            Assert.Equal(2, messages.Count(p => p.Message.StartsWith("PDF password/protection error on locked.pdf")));
            // The failed runs leave only the source in the folder and record no usage.
            Assert.Equal([source], Directory.GetFiles(_folder.Path));
            Assert.Empty(process.Usage);
        }

        [Fact]
        public void UnprotectedCopyDropsTheOwnerPasswordAndSignatureFields()
        {
            var source = _folder.RawPdf("signed.pdf", string.Empty,
                "<</Type/Catalog/Pages 2 0 R/AcroForm<</Fields[4 0 R]>>>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]/Annots[4 0 R 5 0 R]>>",
                "<</Type/Annot/Subtype/Widget/FT/Sig/T(Signature1)/Rect[0 0 50 20]/P 3 0 R>>",
                "<</Type/Annot/Subtype/Text/Rect[60 60 70 70]/Contents(keep)>>");
            // Only this saved copy gets the owner password; the source stays unprotected.
            var protectedFile = _folder.File("signed_owner.pdf");
            var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
            document.SecuritySettings.OwnerPassword = "owner";
            document.Save(protectedFile);

            // The copy lands in the protected file's folder and opens for modification. It keeps
            // the text annotation but not the signature widget.
            var copy = PdfProtectionFallback.CreateUnprotectedCopy(protectedFile);

            Assert.Equal(_folder.Path, Path.GetDirectoryName(copy));
            var opened = PdfReader.Open(copy, PdfDocumentOpenMode.Modify);
            var annots = opened.Pages[0].Elements.GetArray("/Annots")!;
            Assert.Equal(["/Text"], Enumerable.Range(0, annots.Elements.Count).Select(p => annots.Elements.GetDictionary(p)!.Elements.GetName("/Subtype")));
            PdfProtectionFallback.TryDelete(copy);
            Assert.False(File.Exists(copy));
        }

        [Fact]
        public void InvalidCatalogVersionIsOverwrittenInPlaceOnACopy()
        {
            // /Version must be a name such as /1.7; /PDF-1.7 is not a valid version.
            var source = _folder.RawPdf("version.pdf", string.Empty,
                "<</Type/Catalog/Pages 2 0 R/Version/PDF-1.7>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]>>");
            var original = File.ReadAllBytes(source);

            // The fix goes to a copy whose name holds "_pdfversion_", and the source bytes are
            // left untouched.
            var copy = (string)Private.CallStatic(typeof(Redactor), "CreateNormalizedPdfSourceCopy", source)!;

            Assert.Contains("_pdfversion_", copy);
            Assert.Equal(original, File.ReadAllBytes(source));
            var fixedBytes = File.ReadAllBytes(copy);
            // The value is rewritten in place, with spaces for the four dropped characters. This
            // keeps the file length and every later byte offset, which the cross-reference table
            // points at.
            Assert.Equal(original.Length, fixedBytes.Length);
            Assert.Contains("/Version/1.7    >>", Encoding.Latin1.GetString(fixedBytes));
            // Passing the normalised copy returns that same path.
            Assert.Equal(copy, Private.CallStatic(typeof(Redactor), "CreateNormalizedPdfSourceCopy", copy));
            // TryNormalizePdfCatalogVersion patches the given file itself and reports true,
            // leaving it byte for byte equal to the copy.
            Assert.Equal(true, Private.CallStatic(typeof(Redactor), "TryNormalizePdfCatalogVersion", source));
            Assert.Equal(fixedBytes, File.ReadAllBytes(source));
        }

        [Fact]
        public void SourceColorModeComesFromMarkersOperatorsAndImages()
        {
            // The contents are Flate-compressed, so detection must decode streams. red has a
            // non-grey RGB fill, so it is Color. grey has only equal RGB parts and pure K black,
            // so it is GrayScale. black uses only black and white, with 0.995 K counted as black,
            // so it is Mono.
            var red = ContentOnly("red.pdf", "1 0 0 rg 0 0 10 10 re f 0.5 g");
            var grey = ContentOnly("grey.pdf", "0.5 0.5 0.5 rg 0 0 10 10 re f 0 0 0 1 k");
            var black = ContentOnly("black.pdf", "0 g 0 0 10 10 re f 1 1 1 RG 0 0 0 0.995 K");
            // The RGB image object is on no page, since Kids is empty, yet its /DeviceRGB marker
            // is still found.
            var rgbImage = _folder.RawPdf("rgb.pdf", string.Empty, "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[]/Count 0>>",
                "<</Type/XObject/Subtype/Image/ColorSpace/DeviceRGB/Width 1/Height 1/BitsPerComponent 8>>");
            var plain = ContentOnly("plain.pdf", "0 0 10 10 re f");

            Assert.True(Redactor.ContainsExplicitPdfColorMarker(rgbImage));
            Assert.False(Redactor.ContainsExplicitPdfColorMarker(grey));
            Assert.Equal(RedactionImageColorMode.Color, Redactor.TryDetectPdfIntrinsicColorMode(red));
            Assert.Equal(RedactionImageColorMode.GrayScale, Redactor.TryDetectPdfIntrinsicColorMode(grey));
            Assert.Equal(RedactionImageColorMode.Mono, Redactor.TryDetectPdfIntrinsicColorMode(black));
            // Without colour operators or images, no mode is detected; a missing file also gives
            // null instead of throwing.
            Assert.Null(Redactor.TryDetectPdfIntrinsicColorMode(plain));
            Assert.Null(Redactor.TryDetectPdfIntrinsicColorMode(_folder.File("missing.pdf")));
        }

        public void Dispose() => _folder.Dispose();

        private string ContentOnly(string name, string content)
            => _folder.RawPdf(name, string.Empty,
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 50 50]/Contents 4 0 R>>",
                TestFolder.FlateStream(content));

        private static string? Trigger(WorkflowDocument document, RedactionSettings settings)
        {
            // IsFallbackTriggered returns its reason through an out parameter. It is therefore
            // invoked directly, and the reason is read from the third argument slot after the
            // call.
            var arguments = new object?[] { document, settings, null };
            var triggered = (bool)typeof(Redactor).GetMethod("IsFallbackTriggered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, arguments)!;
            return triggered ? (string)arguments[2]! : null;
        }
    }
}
