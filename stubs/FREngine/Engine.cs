// Stand-in for ABBYY FineReader Engine (stubs/FREngine): the engine, its parameter objects and
// the image editing objects.
namespace FREngine
{
    public interface IEngine
    {
        MultiProcessingParams MultiProcessingParams { get; }

        PrepareImageMode CreatePrepareImageMode();

        FRDocument CreateFRDocument();

        void LoadPredefinedProfile(string profileName);

        PDFExportParams CreatePDFExportParams();

        PageProcessingParams CreatePageProcessingParams();

        LanguageDatabase CreateLanguageDatabase();

        Region CreateRegion();

        ImageModification CreateImageModification();

        Licenses GetAvailableLicenses(string customerProjectId, string licenseCode);

        void SetCurrentLicense(ILicense license, bool isSetDefault);
    }

    internal sealed class Engine : IEngine
    {
        private static readonly HashSet<string> PredefinedProfiles = new(StringComparer.Ordinal)
        {
            "DocumentConversion_Accuracy", "DocumentConversion_Speed", "DocumentArchiving_Accuracy",
            "DocumentArchiving_Speed", "BookArchiving_Accuracy", "BookArchiving_Speed", "TextExtraction_Accuracy",
            "TextExtraction_Speed", "FieldLevelRecognition", "EngineeringDrawingsProcessing"
        };

        public MultiProcessingParams MultiProcessingParams { get; } = new MultiProcessingParams();

        public string? Profile { get; private set; }

        public PrepareImageMode CreatePrepareImageMode() => new PrepareImageMode();

        public FRDocument CreateFRDocument() => new FRDocument();

        /// <summary>
        /// This stub only checks the name against the set above and stores it in Profile;
        /// FineReader Engine also loads the processing settings of that profile.
        /// </summary>
        public void LoadPredefinedProfile(string profileName)
        {
            if (!PredefinedProfiles.Contains(profileName))
                throw new ArgumentException("Unknown predefined profile '" + profileName + "'.", nameof(profileName));

            Profile = profileName;
        }

        public PDFExportParams CreatePDFExportParams() => new PDFExportParams();

        public PageProcessingParams CreatePageProcessingParams() => new PageProcessingParams();

        public LanguageDatabase CreateLanguageDatabase() => new LanguageDatabase();

        public Region CreateRegion() => new Region();

        public ImageModification CreateImageModification() => new ImageModification();

        /// <summary>
        /// Both arguments are ignored and an empty Licenses object is returned; FineReader Engine
        /// returns the licences available for that project.
        /// </summary>
        public Licenses GetAvailableLicenses(string customerProjectId, string licenseCode) => new Licenses();

        /// <summary>
        /// This stub always throws, naming the licence's serial number; FineReader Engine makes the
        /// given licence the current one.
        /// </summary>
        public void SetCurrentLicense(ILicense license, bool isSetDefault)
            => throw new InvalidOperationException("Licence '" + license.SerialNumber + "' is not available.");
    }

    public class MultiProcessingParams
    {
        public bool UseOnlyPhysicalCPUCores { get; set; }

        public int RecognitionProcessesCount { get; set; }

        public MultiProcessingModeEnum MultiProcessingMode { get; set; }
    }

    public class PrepareImageMode
    {
    }

    public class PageProcessingParams
    {
        public RecognizerParams RecognizerParams { get; } = new RecognizerParams();
    }

    public class RecognizerParams
    {
        public TextLanguage? TextLanguage { get; set; }
    }

    public class TextLanguage
    {
        internal TextLanguage(IReadOnlyList<string> languages) => Languages = languages;

        public IReadOnlyList<string> Languages { get; }
    }

    public class LanguageDatabase
    {
        /// <summary>
        /// A name outside this list throws in CreateCompoundTextLanguage even where FineReader
        /// Engine supports that language.
        /// </summary>
        private static readonly HashSet<string> PredefinedLanguages = new(StringComparer.Ordinal)
        {
            "Arabic", "AzeriCyrillic", "Bulgarian", "ChinesePRC", "Croatian", "Czech", "Danish", "Dutch", "English",
            "Estonian", "Finnish", "French", "German", "Greek", "Hebrew", "Hungarian", "Indonesian", "Italian",
            "Latvian", "Lithuanian", "Norwegian", "Polish", "PortugueseStandard", "Romanian", "Russian", "Slovak",
            "Slovenian", "Spanish", "Swedish", "Turkish", "Ukrainian", "Vietnamese"
        };

        /// <summary>
        /// Takes predefined language names separated by commas.
        /// </summary>
        public TextLanguage CreateCompoundTextLanguage(string languages)
        {
            var names = languages.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var unknown = names.Where(p => !PredefinedLanguages.Contains(p)).ToList();
            if (names.Length == 0 || unknown.Count > 0)
                throw new ArgumentException("Unknown recognition language: '" + string.Join(",", unknown) + "'.", nameof(languages));

            return new TextLanguage(names);
        }
    }

    /// <summary>
    /// Rectangles in pixels: left, top, right and bottom, the right and bottom edges excluded.
    /// </summary>
    public class Region
    {
        internal List<(int Left, int Top, int Right, int Bottom)> Rects { get; } = new();

        public void AddRect(int left, int top, int right, int bottom) => Rects.Add((left, top, right, bottom));
    }

    public class ImageModification
    {
        internal List<(Region Region, int Color)> PaintRegions { get; } = new();

        /// <summary>
        /// The colour is 0x00BBGGRR.
        /// </summary>
        public void AddPaintRegion(Region region, int color) => PaintRegions.Add((region, color));
    }

    public class PDFExportParams
    {
        public PictureColorityModeEnum Colority { get; set; }

        public bool CorrectColorDepth { get; set; }

        public PDFMRCModeEnum MRCMode { get; set; }

        public PDFAComplianceModeEnum PDFAComplianceMode { get; set; }

        public PDFExportModeEnum TextExportMode { get; set; }

        public PDFResolutionTypeEnum ResolutionType { get; set; }

        public PDFExportScenarioEnum Scenario { get; set; }

        public int Resolution { get; set; }

        public PictureCompressionParams PictureCompressionParams { get; } = new PictureCompressionParams();

        public PDFFeatures PDFFeatures { get; } = new PDFFeatures();
    }

    public class PictureCompressionParams
    {
        public int GrayPictureFormats { get; set; }

        public int ColorPictureFormats { get; set; }

        public int BwPictureFormats { get; set; }

        public int JpegQuality { get; set; }
    }

    public class PDFFeatures
    {
        public ThreeStatePropertyValueEnum WriteTaggedPDF { get; set; }

        public ThreeStatePropertyValueEnum WriteXmpMetadata { get; set; }

        public bool EnablePDFUACompliance { get; set; }
    }
}
