using CECommon.Structures;

namespace CECommon
{
    /// <summary>
    /// A document in a workflow: its media, its state and the values extracted from it.
    /// </summary>
    public class WorkflowDocument
    {
        public List<Medium> Media { get; set; } = new List<Medium>();

        public DocumentState DocumentState { get; set; } = new DocumentState();

        public ExtractionResults? ExtractionResults { get; set; }

        public string StoredName { get; set; } = string.Empty;

        public string UserFileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One file of a document, with the flags that later activities read.
    /// </summary>
    public class Medium
    {
        public string FileName { get; set; } = string.Empty;

        public string? FileNameUnmodified { get; set; }

        public string? FileNameUnredacted { get; set; }

        public int PageCount { get; set; }

        public bool IsGenerated { get; set; }

        public bool IsPdfRegenerated { get; set; }

        public bool IsOriginalPdfTagged { get; set; }

        public bool IsPreventPdfGeneration { get; set; }

        public bool IsForceStandardTextExtraction { get; set; }

        public RecognitionExportTypes RecognitionExportType { get; set; }

        public List<ValidationPage> ValidationPages { get; set; } = new List<ValidationPage>();

        public List<OcrResult> OcrResults { get; set; } = new List<OcrResult>();
    }

    public class ValidationPage
    {
        /// <summary>
        /// Zero-based page index.
        /// </summary>
        public int Index { get; set; }

        public bool IsHighQualityExport { get; set; }
    }

    public enum RecognitionExportTypes
    {
        None,
        SearchablePdfApplied
    }

    public class DocumentState
    {
        public enum DocumentStates
        {
            None,
            Ignored
        }

        public DocumentStates State { get; set; }

        public string Note { get; set; } = string.Empty;
    }

    public class ExtractionResults
    {
        public List<ExtractionResult> Results { get; set; } = new List<ExtractionResult>();
    }

    public class ExtractionResult
    {
        public List<ExtractionAlternative> Alternatives { get; set; } = new List<ExtractionAlternative>();
    }

    /// <summary>
    /// One found value: the zone it stands in and the description shown in its place.
    /// </summary>
    public class ExtractionAlternative
    {
        public int MediaIndex { get; set; }

        public OcrLine Line { get; set; } = null!;

        public string DescriptionValue { get; set; } = string.Empty;

        public bool IsPreventZoneRemovalShrink { get; set; }
    }
}
