/*
 * Drives Redactor's private ProcessPdfWithAbbyy through reflection, via Private.Call and
 * Private.CallStatic, and checks the exported PDF. ReadImage pulls the first page and its /Im0
 * image back out with PdfSharp, and OutputImage.IsWhite samples the decoded pixels. Each test owns
 * a TestFolder that Dispose deletes. Progress reports collect in _messages through
 * SynchronousProgress, so they can be asserted right after the call.
 */
using BitMiracle.LibTiff.Classic;
using CEActRedaction.Settings;
using CECommon;
using CECommon.Structures;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CEActRedaction.Tests
{
    public class AbbyyRedactionTests : IDisposable
    {
        private readonly TestFolder _folder = new TestFolder();
        private readonly List<ProgressMessage> _messages = new List<ProgressMessage>();

        [Fact]
        public void ZonesArePaintedWhiteAndThePdfExportedAtTheSourceSize()
        {
            // A 144 x 72 pt page is 2 x 1 inches, so at 72 dpi the export is 144 x 72 pixels.
            var source = _folder.Pdf("black.pdf", [(144, 72)]);
            var output = _folder.File("black_red.pdf");
            // The zones give the same half-page extent on two scales, 0.5 and 50. The first should
            // blank the top-left quadrant and the second the lower right, leaving the other two
            // quadrants dark.
            var zones = new List<OcrLine>
            {
                Zone(0, 0, 0, 0.5, 0.5),
                Zone(0, 50, 50, 50, 60)
            };
            // The source page sizes are passed in, so the export keeps the 144 x 72 pt MediaBox.
            var sizes = Private.CallStatic(typeof(Redactor), "GetPdfPageSizes", source);

            var usage = ((int, int))Private.Call(NewRedactor(), "ProcessPdfWithAbbyy", source, output, zones,
                new RedactionSettings { Resolution = 72 }, true, RedactionImageColorMode.Mono, sizes, false)!;

            // A pair of counts is returned; both are 1 for this one-page source.
            Assert.Equal((1, 1), usage);
            var image = ReadImage(output, out var page);
            Assert.Equal((144d, 72d), (page.MediaBox.Width, page.MediaBox.Height));
            Assert.Equal((144, 72, "/DeviceGray", 1), (image.Width, image.Height, image.ColorSpace, image.Bits));
            Assert.True(image.IsWhite(10, 10));
            Assert.False(image.IsWhite(100, 10));
            Assert.False(image.IsWhite(10, 60));
            Assert.True(image.IsWhite(100, 60));
            Assert.Contains(_messages, p => p.Message.Contains("mode=MPM_Auto") && p.Message.Contains("process count=automatic, pages=1"));
        }

        [Fact]
        public void ExportResolutionIsTheLowestSourceResolutionUnderTheSetting()
        {
            var source = _folder.File("scan.tif");
            WriteTiff(source, 200, 100, 100);
            var output = _folder.File("scan_red.pdf");

            // The setting allows 150 dpi but the TIFF has only 100. The export therefore stays at
            // 200 x 100 pixels instead of 300 x 150, still on a 144 x 72 pt page.
            Private.Call(NewRedactor(), "ProcessPdfWithAbbyy", source, output, new List<OcrLine>(),
                new RedactionSettings { Resolution = 150 }, false, RedactionImageColorMode.Color, null, false);

            var image = ReadImage(output, out var page);
            Assert.Equal((200, 100, "/DeviceRGB"), (image.Width, image.Height, image.ColorSpace));
            Assert.Equal((144d, 72d), (page.MediaBox.Width, page.MediaBox.Height));
        }

        [Fact]
        public void LargePagesUseTheDrawingProfileAndTheLargeImageResolution()
        {
            var source = _folder.Pdf("drawing.pdf", [(800, 1000)], "0.5 g");
            var output = _folder.File("drawing_red.pdf");
            // An 800 x 1000 pt page counts as large, so ResolutionLargeImage applies: 800 / 72 *
            // 36 = 400 and 1000 / 72 * 36 = 500 pixels.
            var settings = new RedactionSettings { ResolutionLargeImage = 36, ColorMode = RedactionImageColorMode.GrayScale };

            Private.Call(NewRedactor(), "ProcessPdfWithAbbyy", source, output, new List<OcrLine>(),
                settings, false, RedactionImageColorMode.GrayScale, null, false);

            var image = ReadImage(output, out _);
            Assert.Equal((400, 500, "/DeviceGray", 8), (image.Width, image.Height, image.ColorSpace, image.Bits));
            Assert.Equal("EngineeringDrawingsProcessing", Private.CallStatic(typeof(Redactor), "GetProcessingProfileName", settings, true));
        }

        [Fact]
        public void ProcessingProfileAndLanguagesComeFromTheAbbyyOcrProfile()
        {
            var settings = new RedactionSettings { AbbyyProfile = RedactionAbbyyProfile.DocumentConversion_Speed, Languages = [RedactionOcrLanguage.deu, RedactionOcrLanguage.fra] };
            // Reads the engine from the static loader, so an engine must already be loaded.
            var engine = Engines.RedactionAbbyyEngine.EngineLoader.Engine!;

            Assert.Equal("DocumentConversion_Speed", Private.CallStatic(typeof(Redactor), "GetProcessingProfileName", settings, false));
            Assert.Equal(["German", "French"], Languages(engine, settings));

            var ocr = new CEActRecognition.Settings.OcrSettings();
            ocr.RecogEngineSettings.AbbyyProfile = "BookArchiving_Accuracy";
            ocr.RecogEngineSettings.Languages = ["eng", "klingon"];
            // A stored OCR profile overrides the profile and languages in the settings. Its codes
            // map one by one, with the unknown "klingon" becoming English, so the duplicate
            // English is kept.
            settings.StoredProfiles.Add(ocr);

            Assert.Equal("BookArchiving_Accuracy", Private.CallStatic(typeof(Redactor), "GetProcessingProfileName", settings, false));
            Assert.Equal(["English", "English"], Languages(engine, settings));
            settings.StoredProfiles.Clear();
            settings.Languages = [];
            // With neither a stored profile nor languages, the list is Dutch alone.
            Assert.Equal(["Dutch"], Languages(engine, settings));
        }

        [Fact]
        public void EncryptedPdfIsRasterizedThroughTheBackupTiff()
        {
            // The owner password makes direct import fail, so the page is rasterised through a
            // backup TIFF named with "_ab". That TIFF must be deleted afterwards.
            var source = _folder.Pdf("owner.pdf", [(144, 72)], change: p => p.SecuritySettings.OwnerPassword = "owner");
            var output = _folder.File("owner_red.pdf");

            Private.Call(NewRedactor(), "ProcessPdfWithAbbyy", source, output, new List<OcrLine> { Zone(0, 0, 0, 0.5, 1) },
                new RedactionSettings { Resolution = 72, ResolutionLargeImage = 72 }, false, RedactionImageColorMode.Mono, null, false);

            var image = ReadImage(output, out _);
            Assert.Equal((144, 72), (image.Width, image.Height));
            Assert.True(image.IsWhite(10, 10));
            Assert.False(image.IsWhite(100, 10));
            Assert.Contains(_messages, p => p.Message.StartsWith("Direct ABBYY import failed."));
            Assert.False(File.Exists(_folder.File("owner_ab.tif")));
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Builds an OCR line on the given page with one word of the same box and text;
        /// FoxitWriterTests wraps it in a RemovalZone.
        /// </summary>
        internal static OcrLine Zone(int page, double left, double top, double width, double height, string text = "secret")
            => new OcrLine
            {
                PageIndex = page,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Text = text,
                Words = [new OcrWord { Left = left, Top = top, Width = width, Height = height, Text = text }]
            };

        /// <summary>
        /// Assumes the exported raster is XObject /Im0 on the first page and returns its decoded
        /// stream, so IsWhite can index raw samples.
        /// </summary>
        internal static OutputImage ReadImage(string file, out PdfPage page)
        {
            var document = PdfReader.Open(file, PdfDocumentOpenMode.Import);
            page = document.Pages[0];
            var image = page.Resources.Elements.GetDictionary("/XObject")!.Elements.GetDictionary("/Im0")!;
            return new OutputImage(image.Elements.GetInteger("/Width"), image.Elements.GetInteger("/Height"),
                image.Elements.GetName("/ColorSpace"), image.Elements.GetInteger("/BitsPerComponent"), image.Stream.UnfilteredValue);
        }

        private Redactor NewRedactor() => new Redactor(new SynchronousProgress(_messages), 7, CancellationToken.None);

        private static List<string> Languages(FREngine.IEngine engine, RedactionSettings settings)
        {
            // ApplyLanguages sets the recogniser's text languages on these parameters, which are
            // then read back by name.
            var ppp = engine.CreatePageProcessingParams();
            Private.CallStatic(typeof(Redactor), "ApplyLanguages", engine, ppp, settings);
            return ppp.RecognizerParams.TextLanguage!.Languages.ToList();
        }

        private static void WriteTiff(string path, int width, int height, int dpi)
        {
            using var tiff = Tiff.Open(path, "w");
            tiff.SetField(TiffTag.IMAGEWIDTH, width);
            tiff.SetField(TiffTag.IMAGELENGTH, height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            tiff.SetField(TiffTag.ROWSPERSTRIP, height);
            tiff.SetField(TiffTag.XRESOLUTION, (float)dpi);
            tiff.SetField(TiffTag.YRESOLUTION, (float)dpi);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            // Zero in a MINISBLACK TIFF is black, so every pixel is black; one strip holds all
            // rows.
            var row = new byte[width];
            for (var y = 0; y < height; y++)
                tiff.WriteScanline(row, y);
        }
    }

    internal sealed record OutputImage(int Width, int Height, string ColorSpace, int Bits, byte[] Data)
    {
        /// <summary>
        /// For 1-bit images, rows are padded to whole bytes and a set bit is white. At width 144 a
        /// row is 18 bytes, so (100, 10) is bit 0x80 &gt;&gt; 4 of byte 10 * 18 + 12 = 192.
        /// Otherwise the pixel's first sample, red for RGB, must exceed 200.
        /// </summary>
        public bool IsWhite(int x, int y) => Bits == 1
            ? (Data[y * ((Width + 7) / 8) + x / 8] & (0x80 >> (x % 8))) != 0
            : Data[(y * Width + x) * (ColorSpace == "/DeviceRGB" ? 3 : 1)] > 200;
    }

    /// <summary>
    /// Records each message on the reporting thread, as the host's progress sink does.
    /// </summary>
    internal sealed class SynchronousProgress : IProgress<ProgressMessage>
    {
        private readonly List<ProgressMessage> _messages;

        public SynchronousProgress(List<ProgressMessage> messages) => _messages = messages;

        public void Report(ProgressMessage value)
        {
            // Locks the shared list so reports from several threads cannot corrupt it.
            lock (_messages)
                _messages.Add(value);
        }
    }
}
