/*
 * Redacts PDF documents: removal zones are painted onto page images in the ABBYY engine, the pages
 * are recognized and exported as a new searchable PDF, and the result then gets zone descriptions
 * and reset metadata, with annotations and embedded files removed. Execute validates inputs and
 * records a detected color mode per source path. It sends documents over the page or size triggers
 * to per-page split/merge processing, and exports the rest whole with PDF/UA, moving them to
 * split/merge if that fails. Both paths run ProcessPdfWithAbbyy, with retries for engine faults
 * and protected PDFs. Temporary files are deleted at the end unless a medium still uses them.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Optimization;
using FREngine;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CEActRedaction.Engines;
using Brateria.Enterprise.Activities.Redaction.Engines;
using CECommon.Helpers;

namespace CEActRedaction
{
    public sealed partial class Redactor : IActivity, IDisposable
    {
        /// <summary>
        /// Color value passed to the ABBYY paint region for every removal zone, so zone pixels are
        /// overwritten on the page image before recognition and export.
        /// </summary>
        private const int AbbyyWhiteRemovalColor = unchecked((int)0xFFFFFF);
        /// <summary>
        /// Resolution for pages flagged IsHighQualityExport, used instead of Resolution or
        /// ResolutionLargeImage; GetAbbyyExportResolutionDpi still lowers it when the source images
        /// are coarser.
        /// </summary>
        private const int HighQualityExportResolutionDpi = 300;
        /// <summary>
        /// JPEG quality for high-quality export pages; it replaces the configured JpegQuality
        /// values, which are otherwise clamped to 1..100.
        /// </summary>
        private const int HighQualityExportJpegQuality = 85;
        /// <summary>
        /// Period of the "still ..." messages in ExecuteWithProgressHeartbeat; the first one comes
        /// 30 seconds after the operation starts, then every 30 seconds.
        /// </summary>
        private static readonly TimeSpan ProgressHeartbeatInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// An image placement counts as a full-page image only when its rectangle covers at least
        /// 75% of the page area; only such images cap the backup raster resolution.
        /// </summary>
        private const double FullPageImageCoverageThreshold = 0.75d;
        /// <summary>
        /// Allowed difference per side, in PDF points, when VerifyPageSizes compares output pages
        /// with source pages.
        /// </summary>
        private const double PageSizeTolerancePoints = 5d;
        /// <summary>
        /// ReplaceFileWithRetry makes at most six move attempts, and only retries while the failure
        /// looks like a file lock.
        /// </summary>
        private const int PdfFileReplaceMaxAttempts = 6;
        /// <summary>
        /// Delay before the second attempt; each later delay doubles, giving 200, 400, 800, 1600
        /// and 3200 ms, 6.2 seconds in total.
        /// </summary>
        private const int PdfFileReplaceInitialDelayMs = 200;
        /// <summary>
        /// Bytes read per block by ContainsExplicitPdfColorMarker; the rented buffer is this plus
        /// the overlap, so the carried tail and a full block fit together.
        /// </summary>
        private const int PdfColorScanBlockSize = 64 * 1024;
        /// <summary>
        /// Tail carried from each block into the next window; it must stay at least 10 bytes so an
        /// 11-byte marker such as /DeviceCMYK split at a block boundary is whole in the next
        /// window.
        /// </summary>
        private const int PdfColorScanOverlap = 32;
        /// <summary>
        /// Color space names whose raw bytes anywhere in the file make
        /// TryDetectPdfIntrinsicColorMode return Color without any further parsing.
        /// </summary>
        private static readonly byte[][] ExplicitPdfColorMarkers =
        [
            Encoding.ASCII.GetBytes("/DeviceRGB"),
            Encoding.ASCII.GetBytes("/DeviceCMYK"),
            Encoding.ASCII.GetBytes("/ICCBased"),
            Encoding.ASCII.GetBytes("/Separation")
        ];

        /// <summary>
        /// Receives every history, statistic and error message of the run; each message carries
        /// _processId.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        /// <summary>
        /// Checked before each document and page and on every throttling wait step, so cancellation
        /// surfaces as OperationCanceledException.
        /// </summary>
        private readonly CancellationToken _ct;

        public Redactor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true once every document has been handled; errors either propagate or, when the
        /// workflow allows it and another export document exists, only mark the failing document
        /// Ignored with the message as its note. Settings of another type throw ArgumentException
        /// before anything runs. The finally block deletes temporary files even when an exception
        /// or cancellation ends the run.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            if (baseSettings is not Settings.RedactionSettings settings)
            {
                throw new ArgumentException("Redaction activity requires RedactionSettings.", nameof(baseSettings));
            }

            // Paths of split pages and per-page engine outputs, deleted in the finally block
            // unless a medium still points at one of them.
            var temporaryFiles = new List<string>();
            // Detected color mode per source path, filled by PrepareInputDocuments and read
            // through GetSourceColorMode; keys compare case-insensitively.
            var sourceColorModes = new Dictionary<string, Settings.RedactionImageColorMode>(StringComparer.OrdinalIgnoreCase);
            // A missing selected workflow counts as false, so errors then propagate.
            var ignoreErrorDocuments = docProcess.ISelectedWorkflow?.IgnoreErrorDocuments == true;
            try
            {
                // The list is snapshotted here, so every current document is announced even if
                // preparation later marks it Ignored.
                var inputDocuments = docProcess.CurrentExportDocuments.ToList();
                for (int i = 0; i < inputDocuments.Count; i++)
                {
                    _progress.Report(new ProgressMessage(
                        $"Redaction document {i + 1}/{inputDocuments.Count}: {GetProgressDocumentName(inputDocuments[i])}",
                        _processId,
                        ProgressTypes.Statistic));
                }

                // Preparation must run first: it throws or ignores unsupported documents, fills
                // sourceColorModes and sets FileNameUnmodified, which the whole-document path uses
                // for its expected page sizes.
                PrepareInputDocuments(docProcess, settings, sourceColorModes, ignoreErrorDocuments);

                // Only the documents completed on the whole-document path get PDF/UA verification
                // after the post-export updates.
                var wholeDocumentOutputs = new HashSet<WorkflowDocument>();
                // Documents ignored during preparation, or before this activity, take part in
                // neither path.
                var documents = docProcess.CurrentExportDocuments.Where(p => p.DocumentState.State != DocumentState.DocumentStates.Ignored).ToList();
                // Documents over the page or file-size limit, each with a readable reason; they
                // never reach the whole-document path.
                var triggeredFallbackDocuments = GetFallbackTriggerDocuments(documents, settings);
                var wholeDocumentCandidates = documents
                    .Where(p => !triggeredFallbackDocuments.ContainsKey(p))
                    .ToList();
                // Filled first with triggered documents, then with whole-document candidates that
                // either cannot use that path or failed on it.
                var documentsNeedingLocalFallback = new List<WorkflowDocument>();
                foreach (var fallbackTrigger in triggeredFallbackDocuments)
                {
                    _progress.Report(new ProgressMessage(
                        $"Redaction split/merge fallback trigger hit for {fallbackTrigger.Key.StoredName}: {fallbackTrigger.Value}. Skipping ABBYY whole-document PDF/UA redaction.",
                        _processId,
                        ProgressTypes.History));
                    documentsNeedingLocalFallback.Add(fallbackTrigger.Key);
                }

                // The whole-document path is all or nothing: one candidate with several media, a
                // non-PDF file or a high-quality export page sends every candidate to split/merge,
                // and an empty candidate list skips it.
                if (CanProcessAllDocumentsWholeDocument(wholeDocumentCandidates))
                {
                    try
                    {
                        // Documents are exported one after another and each medium is repointed as
                        // soon as it finishes, so after a failure the documents done before it
                        // already point at their _red output, and the fallback then starts from
                        // that file.
                        ProcessWholeDocumentWithAbbyy(docProcess, wholeDocumentCandidates, settings, sourceColorModes);
                        // Reached only when every candidate succeeded; only these documents get
                        // the PDF/UA check in ApplyPostExportPdfUpdates.
                        foreach (var doc in wholeDocumentCandidates)
                        {
                            wholeDocumentOutputs.Add(doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        _progress.Report(new ProgressMessage(
                            "ABBYY whole-document redaction failed; falling back to split/merge redaction without PDF/UA. " +
                            RedactionAbbyyEngine.FormatExceptionDetails(ex),
                            _processId,
                            ProgressTypes.Error));
                        // Every candidate goes to split/merge, including those converted before
                        // the failing one.
                        documentsNeedingLocalFallback.AddRange(wholeDocumentCandidates);
                    }
                }
                else
                {
                    documentsNeedingLocalFallback.AddRange(wholeDocumentCandidates);
                }

                if (documentsNeedingLocalFallback.Count > 0)
                {
                    // Runs after the whole-document attempt, so documents that failed there are
                    // included alongside the triggered ones.
                    ProcessWithLocalSplitMergeFallback(
                        docProcess,
                        documentsNeedingLocalFallback,
                        settings,
                        temporaryFiles,
                        sourceColorModes);
                }

                // All current documents are visited again so outputs of both paths get the same
                // final steps; documents ignored by now are skipped.
                var orderedDocuments = docProcess.CurrentExportDocuments.ToList();
                foreach (var doc in orderedDocuments)
                {
                    if (doc.DocumentState.State != DocumentState.DocumentStates.Ignored)
                    {
                        try
                        {
                            ScrubOcrResultsInRemovalZones(doc);
                            // verifyPdfUa is true only for documents in wholeDocumentOutputs, so
                            // split/merge outputs are never checked for PDF/UA compliance.
                            ApplyPostExportPdfUpdates(doc, settings, wholeDocumentOutputs.Contains(doc));
                            // The output flags are set last, after the file content is final.
                            MarkRedactionOutput(doc);
                        }
                        catch (Exception ex)
                        {
                            // A lone export document always rethrows, since ignoring it would
                            // leave nothing to process.
                            if (ignoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                            {
                                doc.DocumentState.State = DocumentState.DocumentStates.Ignored;
                                doc.DocumentState.Note = ex.Message;
                                _progress.Report(new ProgressMessage(
                                    "Error applying redaction output guarantees: " + doc.Media.FirstOrDefault()?.FileName + ". Document will be ignored from further processing. Message: " + ex.Message,
                                    _processId,
                                    ProgressTypes.Error));
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }

                return true;
            }
            finally
            {
                // Cleanup runs whether the run succeeded, failed or was cancelled.
                DeleteTemporarySources(temporaryFiles, docProcess);
            }
        }

        /// <summary>
        /// Returns false for an empty list, so Execute never starts the engine for nothing. A
        /// single document with a media count other than 1, a non-.pdf extension or a page flagged
        /// IsHighQualityExport makes the whole batch ineligible, since high-quality pages are only
        /// handled one by one in the split path.
        /// </summary>
        private static bool CanProcessAllDocumentsWholeDocument(IReadOnlyList<WorkflowDocument> docs)
        {
            if (docs.Count == 0)
            {
                return false;
            }

            foreach (var doc in docs)
            {
                if (doc.Media.Count != 1 || !Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (HasHighQualityExportPages(doc))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when any validation page of the first medium is flagged; a missing medium or page
        /// list gives false.
        /// </summary>
        private static bool HasHighQualityExportPages(WorkflowDocument doc)
        {
            var medium = doc.Media.FirstOrDefault();
            return medium?.ValidationPages?.Any(p => p.IsHighQualityExport) == true;
        }

        /// <summary>
        /// Same check for a single page; pageIndex is zero-based, as in the split loop that calls
        /// it.
        /// </summary>
        private static bool IsHighQualityExportPage(WorkflowDocument doc, int pageIndex)
        {
            var medium = doc.Media.FirstOrDefault();
            return medium?.ValidationPages?.Any(p => p.Index == pageIndex && p.IsHighQualityExport) == true;
        }

        /// <summary>
        /// Returns an empty map without touching any file when both limits are zero or negative,
        /// which disables the triggers.
        /// </summary>
        private static Dictionary<WorkflowDocument, string> GetFallbackTriggerDocuments(
            IEnumerable<WorkflowDocument> docs,
            Settings.RedactionSettings settings)
        {
            var results = new Dictionary<WorkflowDocument, string>();

            // Each limit below or at zero disables only its own check inside IsFallbackTriggered.
            if (settings.FallbackTriggerPageLimit <= 0 && settings.FallBackTriggerFileSize <= 0)
            {
                return results;
            }

            foreach (var doc in docs)
            {
                if (IsFallbackTriggered(doc, settings, out var reason))
                {
                    results[doc] = reason;
                }
            }

            return results;
        }

        /// <summary>
        /// Only an existing .pdf first medium can trigger; the reason joins every exceeded limit
        /// with "; ". Example: a 60,000,000-byte file with FallBackTriggerFileSize 51200 has
        /// threshold 52,428,800 bytes and gives "file size 58594 KB &gt;= 51200 KB", because
        /// 60,000,000 / 1024 = 58593.75 is rounded up.
        /// </summary>
        private static bool IsFallbackTriggered(
            WorkflowDocument doc,
            Settings.RedactionSettings settings,
            out string reason)
        {
            var reasons = new List<string>();
            var fileName = doc.Media.FirstOrDefault()?.FileName;
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName) || !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                reason = string.Empty;
                return false;
            }

            if (settings.FallbackTriggerPageLimit > 0)
            {
                var pageCount = GetFallbackTriggerPageCount(doc);
                // A null page count, from an unreadable file, skips the page check instead of
                // failing the run.
                if (pageCount != null && pageCount.Value >= settings.FallbackTriggerPageLimit)
                {
                    reasons.Add($"page count {pageCount.Value} >= {settings.FallbackTriggerPageLimit}");
                }
            }

            if (settings.FallBackTriggerFileSize > 0)
            {
                var byteLength = new FileInfo(fileName).Length;
                // The setting is in kilobytes; multiplying by 1024L makes the product long, so
                // large settings cannot overflow.
                var threshold = settings.FallBackTriggerFileSize * 1024L;
                if (byteLength >= threshold)
                {
                    var kilobytes = Math.Ceiling(byteLength / 1024d);
                    reasons.Add($"file size {kilobytes:0} KB >= {settings.FallBackTriggerFileSize} KB");
                }
            }

            reason = string.Join("; ", reasons);
            return reasons.Count > 0;
        }

        /// <summary>
        /// Prefers the page count already stored on the medium; otherwise opens the PDF with
        /// Aspose, from a normalized copy when the catalog version needed fixing, and returns null
        /// if opening fails. The copy is deleted in finally either way.
        /// </summary>
        private static int? GetFallbackTriggerPageCount(WorkflowDocument doc)
        {
            var medium = doc.Media.FirstOrDefault();
            if (medium == null || string.IsNullOrWhiteSpace(medium.FileName))
            {
                return null;
            }

            if (medium.PageCount > 0)
            {
                return medium.PageCount;
            }

            var normalizedSourceFileName = CreateNormalizedPdfSourceCopy(medium.FileName);
            try
            {
                using var document = new Document(normalizedSourceFileName);
                return document.Pages.Count;
            }
            catch
            {
                return null;
            }
            finally
            {
                DeleteTemporarySourceCopy(medium.FileName, normalizedSourceFileName);
            }
        }

        /// <summary>
        /// For each document, exports its single medium with PDF/UA to the _red output, checking
        /// page count and sizes against the source, then charges the anonymization license and
        /// repoints the medium to the output. An exception ends the loop and propagates to Execute,
        /// which sends the candidates to split/merge.
        /// </summary>
        private void ProcessWholeDocumentWithAbbyy(
            IDocumentProcess docProcess,
            IEnumerable<WorkflowDocument> docs,
            Settings.RedactionSettings settings,
            IReadOnlyDictionary<string, Settings.RedactionImageColorMode> sourceColorModes)
        {
            foreach (var doc in docs)
            {
                _ct.ThrowIfCancellationRequested();

                var medium = doc.Media[0];
                var sourceFile = medium.FileName;
                // Page sizes come from the unmodified file when known, so a file produced by an
                // earlier step is compared with the first source.
                var originalSourceFile = medium.FileNameUnmodified ?? sourceFile;
                var outputFile = BuildRedactionOutputFileName(sourceFile, isFallbackOutput: false);
                // Media index 0 is the only medium here; zone page indexes stay as they are in the
                // source document.
                var removalZones = CollectRemovalZones(doc, 0);
                var sourceColorMode = GetSourceColorMode(sourceColorModes, sourceFile, settings);
                _progress.Report(new ProgressMessage(
                    $"Applying ABBYY whole-document redaction with PDF/UA: {Path.GetFileName(sourceFile)}",
                    _processId,
                    ProgressTypes.History));

                // On a protection error the whole lambda runs again with the path of an
                // unprotected copy.
                var usage = ExecuteWithPdfProtectionFallback(
                    sourceFile,
                    retrySourceFile =>
                    {
                        // On the first attempt the expected sizes come from the unmodified source;
                        // on the retry they come from the unprotected copy, which is the file the
                        // engine then reads.
                        var expectedSizeSource = string.Equals(retrySourceFile, sourceFile, StringComparison.OrdinalIgnoreCase)
                            ? originalSourceFile
                            : retrySourceFile;
                        var expectedPageSizes = GetPdfPageSizes(expectedSizeSource);
                        if (!string.Equals(retrySourceFile, sourceFile, StringComparison.OrdinalIgnoreCase))
                        {
                            // A retry starts from an empty output path, since the failed first
                            // attempt may have left a file there.
                            DeleteExistingOutput(outputFile);
                        }

                        return ExecuteWithEngineRecovery(
                            () => ProcessPdfWithAbbyy(
                                retrySourceFile,
                                outputFile,
                                removalZones,
                                settings,
                                enablePdfUa: true,
                                sourceColorMode,
                                expectedPageSizes),
                            Path.GetFileName(sourceFile));
                    },
                    Path.GetFileName(sourceFile));

                // Both numbers come from CalculateUsage on the loaded engine document, not from
                // the source file.
                docProcess.UpdateAnonLicense(usage.Anonymized, usage.Pages);
                medium.FileName = outputFile;
                medium.IsPdfRegenerated = true;
                // PageCount now holds the page count the engine exported, replacing any earlier
                // value.
                medium.PageCount = usage.Pages;
                ScrubOcrResultsInRemovalZones(doc);
            }
        }

        /// <summary>
        /// Splits each document into one-page PDFs, redacts every page separately without PDF/UA,
        /// merges the page outputs into the _redfb file and charges usage summed over the pages.
        /// Ignored documents are skipped. Split files reach cleanupFiles through the finally block
        /// even when a page fails, and the exception then propagates.
        /// </summary>
        private void ProcessWithLocalSplitMergeFallback(
            IDocumentProcess docProcess,
            IEnumerable<WorkflowDocument> docs,
            Settings.RedactionSettings settings,
            ICollection<string> cleanupFiles,
            IReadOnlyDictionary<string, Settings.RedactionImageColorMode> sourceColorModes)
        {
            foreach (var doc in docs)
            {
                _ct.ThrowIfCancellationRequested();
                if (doc.DocumentState.State == DocumentState.DocumentStates.Ignored)
                {
                    continue;
                }

                var medium = doc.Media[0];
                var sourceFile = medium.FileName;
                var outputFile = BuildRedactionOutputFileName(sourceFile, isFallbackOutput: true);
                // If splitting hits a protection error, the pages are split from an unprotected
                // copy; the split files remain after that copy is deleted.
                var splitFiles = ExecuteWithPdfProtectionFallback(
                    sourceFile,
                    retrySourceFile => SplitPdfPages(retrySourceFile, cleanupFiles),
                    Path.GetFileName(sourceFile));
                var sourceColorMode = GetSourceColorMode(sourceColorModes, sourceFile, settings);
                var pageOutputFiles = new List<string>();
                var totalAnonymized = 0;
                var totalPages = 0;
                try
                {
                    for (int pageIndex = 0; pageIndex < splitFiles.Count; pageIndex++)
                    {
                        _ct.ThrowIfCancellationRequested();

                        // Example: split page scan_s3.pdf is redacted into scan_s3_cap.pdf in the
                        // same directory.
                        var pageOutput = BuildAbbyyOutputFileName(splitFiles[pageIndex]);
                        // Each one-page file has page index 0, so the zones of this page are
                        // cloned and re-indexed to 0; cloning leaves the document's own zones
                        // unchanged for the later steps.
                        var pageZones = CollectRemovalZones(doc, 0)
                            .Where(p => p.PageIndex == pageIndex)
                            .Select(p =>
                            {
                                var pageZone = ObjectCopier.Clone(p);
                                pageZone.PageIndex = 0;
                                return pageZone;
                            })
                            .ToList();

                        // A flagged page gets 300 dpi, JPEG quality 85 and the
                        // engineering-drawings profile for this page alone.
                        var forceHighQualityExport = IsHighQualityExportPage(doc, pageIndex);
                        var highQualityLabel = forceHighQualityExport ? " in high quality" : string.Empty;
                        _progress.Report(new ProgressMessage(
                            $"Applying ABBYY split redaction without PDF/UA{highQualityLabel}: page {pageIndex + 1}",
                            _processId,
                            ProgressTypes.History));

                        // No expected page sizes are passed, so VerifyPageSizes does nothing on
                        // this path.
                        var pageUsage = ExecuteWithEngineRecovery(
                            () => ProcessPdfWithAbbyy(
                                splitFiles[pageIndex],
                                pageOutput,
                                pageZones,
                                settings,
                                enablePdfUa: false,
                                sourceColorMode,
                                forceHighQualityExport: forceHighQualityExport),
                            $"page {pageIndex + 1}");
                        totalAnonymized += pageUsage.Anonymized;
                        totalPages += pageUsage.Pages;
                        pageOutputFiles.Add(pageOutput);
                        cleanupFiles.Add(pageOutput);

                        var processedPages = pageIndex + 1;
                        // Reports after every tenth page and after the last one; a 25-page file
                        // reports at 10, 20 and 25.
                        if (processedPages % 10 == 0 || processedPages == splitFiles.Count)
                        {
                            _progress.Report(new ProgressMessage(
                                $"Redaction fallback progress {Path.GetFileName(sourceFile)}: {processedPages}/{splitFiles.Count} pages processed.",
                                _processId,
                                ProgressTypes.Statistic));
                        }
                    }

                    // Merging happens only after every page succeeded; on an exception the medium
                    // keeps pointing at its source file.
                    MergePdfPages(pageOutputFiles, outputFile);
                    medium.FileName = outputFile;
                    medium.IsPdfRegenerated = true;
                    medium.PageCount = totalPages;
                    // The license is charged once, with the totals, after the merge succeeded.
                    docProcess.UpdateAnonLicense(totalAnonymized, totalPages);
                }
                finally
                {
                    foreach (var splitFile in splitFiles)
                    {
                        cleanupFiles.Add(splitFile);
                    }
                }
            }
        }

        /// <summary>
        /// Loads one PDF into a new engine document, paints the removal zones on the page images,
        /// recognizes and exports it, then normalizes the output and checks page sizes when
        /// expected sizes are given; returns usage units and page count. Throttling waits before
        /// the document objects are created. The finally block closes and releases the COM objects
        /// and deletes the backup TIFF and the normalized copy, on success and on failure.
        /// </summary>
        private (int Anonymized, int Pages) ProcessPdfWithAbbyy(
            string sourceFile,
            string outputFile,
            List<OcrLine> removalZones,
            Settings.RedactionSettings settings,
            bool enablePdfUa,
            Settings.RedactionImageColorMode sourceColorMode,
            IReadOnlyList<PdfPageSize>? expectedPageSizes = null,
            bool forceHighQualityExport = false)
        {
            RedactionAbbyyEngine.InitializeEngine(null);
            var engine = RedactionAbbyyEngine.EngineLoader.Engine;
            ThrottleIfNeeded(settings);

            var pim = engine.CreatePrepareImageMode();
            var frDocument = engine.CreateFRDocument();
            string temporaryBackup = string.Empty;
            var normalizedSourceFile = sourceFile;
            try
            {
                // The engine reads the normalized copy when the catalog version needed fixing; the
                // source file itself is not written here.
                normalizedSourceFile = CreateNormalizedPdfSourceCopy(sourceFile);
                if (enablePdfUa)
                {
                    // The heartbeat is used only on the PDF/UA path, where a whole document loads
                    // at once; one-page split loads run without it.
                    ExecuteWithProgressHeartbeat(
                        Path.GetFileName(sourceFile),
                        "loading source PDF into ABBYY",
                        () => LoadIntoAbbyy(normalizedSourceFile, frDocument, pim, settings, ref temporaryBackup, forceHighQualityExport));
                }
                else
                {
                    LoadIntoAbbyy(normalizedSourceFile, frDocument, pim, settings, ref temporaryBackup, forceHighQualityExport);
                }

                // An empty engine document fails the attempt with the source path in the message.
                if (frDocument.Pages.Count == 0)
                {
                    throw new Exception("No pages in file '" + sourceFile + "'");
                }

                if (enablePdfUa)
                {
                    _progress.Report(new ProgressMessage(
                        $"Redaction progress {Path.GetFileName(sourceFile)}: source loaded ({frDocument.Pages.Count} pages); starting OCR.",
                        _processId,
                        ProgressTypes.Statistic));
                }

                // One oversized page switches the whole document to the large-image resolution,
                // JPEG quality, picture formats and processing profile.
                var hasLargeImage = ContainsLargeFormatPage(frDocument);
                var hasHighQualityResolution = hasLargeImage || forceHighQualityExport;
                var configuredMaxOutputResolution = GetConfiguredOutputResolutionDpi(settings, hasLargeImage, forceHighQualityExport);
                // Example: ResolutionLargeImage 400 with page images at 300 and 600 dpi exports at
                // 300 dpi.
                var resolutionDpi = GetAbbyyExportResolutionDpi(frDocument, configuredMaxOutputResolution);

                var profile = GetProcessingProfileName(settings, hasHighQualityResolution);
                // ExportPdf later loads the TextExtraction_Accuracy profile before it sets the
                // export parameters.
                engine.LoadPredefinedProfile(profile);
                if (removalZones.Count > 0)
                {
                    // Zones are painted before ProcessOcr, so recognition and the exported page
                    // images see the painted area instead of the original content.
                    PaintRemovalZones(frDocument, removalZones, engine, AbbyyWhiteRemovalColor);
                }
                ConfigureAbbyyMultiprocessing(engine, settings, frDocument.Pages.Count, Path.GetFileName(sourceFile));
                ProcessOcr(frDocument, engine, settings, Path.GetFileName(sourceFile));
                ExportPdf(frDocument, outputFile, engine, settings, enablePdfUa, hasLargeImage, forceHighQualityExport, resolutionDpi, sourceColorMode);
                // The output is normalized before VerifyPageSizes opens it with Aspose.
                TryNormalizePdfCatalogVersion(outputFile);
                // A changed page count or page size throws and fails this attempt; the output file
                // stays where it is.
                VerifyPageSizes(outputFile, expectedPageSizes);
                return CalculateUsage(frDocument);
            }
            finally
            {
                try { frDocument.Close(); } catch { }
                ReleaseComObject(frDocument);
                ReleaseComObject(pim);
                if (!string.IsNullOrWhiteSpace(temporaryBackup) && File.Exists(temporaryBackup))
                {
                    File.Delete(temporaryBackup);
                }

                DeleteTemporarySourceCopy(sourceFile, normalizedSourceFile);
            }
        }

        /// <summary>
        /// Uses parallel mode for documents of two or more pages and automatic mode for a single
        /// page, with ThreadCount recognition processes on physical cores only; the message shows
        /// "automatic" when the engine reports a count of zero or less.
        /// </summary>
        private void ConfigureAbbyyMultiprocessing(IEngine engine, Settings.RedactionSettings settings, int pageCount, string documentName)
        {
            var multiprocessing = engine.MultiProcessingParams;
            var pageParallelMode = pageCount > 1;
            multiprocessing.UseOnlyPhysicalCPUCores = true;
            multiprocessing.RecognitionProcessesCount = settings.ThreadCount;
            multiprocessing.MultiProcessingMode = pageParallelMode
                ? FREngine.MultiProcessingModeEnum.MPM_Parallel
                : FREngine.MultiProcessingModeEnum.MPM_Auto;

            var mode = multiprocessing.MultiProcessingMode;
            var processCount = multiprocessing.RecognitionProcessesCount;
            _progress.Report(new ProgressMessage(
                $"Redaction ABBYY processing {documentName}: mode={mode}, " +
                $"process count={(processCount > 0 ? processCount.ToString() : "automatic")}, pages={pageCount}.",
                _processId,
                ProgressTypes.Statistic));
        }

        /// <summary>
        /// Runs the operation at most twice. Only exceptions that IsEngineRestartRequired accepts
        /// are caught; each one restarts the engine, and the second is rethrown after the restart,
        /// so the next document starts on a fresh engine. Any other exception propagates at once
        /// without a restart.
        /// </summary>
        private T ExecuteWithEngineRecovery<T>(Func<T> operation, string context)
        {
            const int attempts = 2;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return operation();
                }
                catch (Exception ex) when (RedactionAbbyyEngine.IsEngineRestartRequired(ex))
                {
                    // Attempt 1 retries; attempt 2 rethrows.
                    var hasRetry = attempt < attempts;
                    _progress.Report(new ProgressMessage(
                        $"ABBYY redaction engine fault on {context}: {RedactionAbbyyEngine.FormatExceptionDetails(ex)}. " +
                        "Restarting the redaction engine" + (hasRetry ? " and retrying." : " so following documents are not affected."),
                        _processId,
                        ProgressTypes.Error));
                    RedactionAbbyyEngine.RestartEngine();
                    if (!hasRetry)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the operation on the source path; on a protection error it runs it once more on an
        /// unprotected temporary copy and deletes that copy afterwards, whatever the result. A
        /// second failure propagates, as does any other exception on the first attempt. The
        /// operation receives the path it must read, so callers can compare it with the source to
        /// know which attempt they are in.
        /// </summary>
        private T ExecuteWithPdfProtectionFallback<T>(
            string sourceFile,
            Func<string, T> operation,
            string context)
        {
            try
            {
                return operation(sourceFile);
            }
            catch (Exception ex) when (PdfProtectionFallback.IsPdfProtectionException(ex))
            {
                _progress.Report(new ProgressMessage(
                    $"PDF password/protection error on {context}. Removing signatures and protection from a temporary copy and retrying.",
                    _processId,
                    ProgressTypes.History));
                var unprotectedFile = PdfProtectionFallback.CreateUnprotectedCopy(sourceFile);
                try
                {
                    return operation(unprotectedFile);
                }
                finally
                {
                    PdfProtectionFallback.TryDelete(unprotectedFile);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread in 250 ms steps while machine-wide CPU or memory use is above
        /// the configured percentage; a limit of zero or less disables its check, and both disabled
        /// return at once. Cancellation is checked on every step.
        /// </summary>
        private void ThrottleIfNeeded(Settings.RedactionSettings settings)
        {
            var maxCpuUsage = settings.MaxCpuUsage;
            var maxMemoryUsage = settings.MaxMemUsage;
            if (maxCpuUsage <= 0 && maxMemoryUsage <= 0)
            {
                return;
            }

            if (maxCpuUsage > 0)
            {
                // The "_Total" instance covers all processors, so the limit is compared with the
                // CPU use of the whole machine.
                using var cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                var hits = 0;
                var cpuInUse = (int)cpu.NextValue();
                // The first sample of a fresh counter is usually 0, so a first reading of 0 waits
                // for one more sample; after that 0 is a real reading. This wait has no limit;
                // only a lower reading or cancellation ends it.
                while ((cpuInUse == 0 && hits == 0) || cpuInUse > maxCpuUsage)
                {
                    if (hits++ == 0)
                    {
                        _progress.Report(new ProgressMessage($"CPU at {cpuInUse}% - suspending redaction.", _processId, ProgressTypes.History));
                    }

                    _ct.ThrowIfCancellationRequested();
                    Thread.Sleep(250);
                    cpuInUse = (int)cpu.NextValue();
                }

                if (hits > 0)
                {
                    _progress.Report(new ProgressMessage($"CPU at {cpuInUse}% - resuming redaction.", _processId, ProgressTypes.History));
                }
            }

            if (maxMemoryUsage > 0)
            {
                var gcInfo = GC.GetGCMemoryInfo();
                // Example: 16384 MB total and 4096 MB available give (16384 - 4096) / 16384 * 100
                // = 75% used.
                var totalMb = gcInfo.TotalAvailableMemoryBytes / (1024d * 1024d);
                using var avail = new PerformanceCounter("Memory", "Available MBytes");
                var hits = 0;
                var used = (int)((totalMb - (int)avail.NextValue()) / totalMb * 100);
                // A reading of exactly 100 also waits, even with a limit of 100 or more; the wait
                // ends after 4800 samples, about 20 minutes, and processing then continues
                // regardless.
                while ((used == 100 || used > maxMemoryUsage) && hits < 4800)
                {
                    if (hits++ == 0)
                    {
                        _progress.Report(new ProgressMessage($"Memory at {used}% - suspending redaction.", _processId, ProgressTypes.History));
                    }

                    _ct.ThrowIfCancellationRequested();
                    Thread.Sleep(250);
                    used = (int)((totalMb - (int)avail.NextValue()) / totalMb * 100);
                }

                if (hits > 0)
                {
                    _progress.Report(new ProgressMessage($"Memory at {used}% - resuming redaction.", _processId, ProgressTypes.History));
                }
            }
        }

        /// <summary>
        /// Adds the PDF to the engine document directly; if that fails for a .pdf file, renders all
        /// pages with Aspose into a multi-page TIFF next to the source and adds that instead, so
        /// the engine gets raster images only. Failures for other extensions and failures of the
        /// backup itself propagate. temporaryBackup is set before rendering, so the caller also
        /// deletes a partly written TIFF.
        /// </summary>
        private void LoadIntoAbbyy(
            string sourceFile,
            FRDocument frDocument,
            PrepareImageMode pim,
            Settings.RedactionSettings settings,
            ref string temporaryBackup,
            bool forceHighQualityExport)
        {
            try
            {
                _progress.Report(new ProgressMessage(
                    $"Loading source PDF directly into ABBYY: {Path.GetFileName(sourceFile)}",
                    _processId,
                    ProgressTypes.History));
                frDocument.AddImageFile(sourceFile, pim, null);
            }
            catch (Exception ex)
            {
                if (!Path.GetExtension(sourceFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    throw;
                }

                _progress.Report(new ProgressMessage(
                    "Direct ABBYY import failed. Attempting backup raster conversion so existing PDF text/content is still ignored. Message: " + ex.Message,
                    _processId,
                    ProgressTypes.History));

                // Example: scan.pdf is rendered into scan_ab.tif in the same directory.
                temporaryBackup = Path.Combine(
                    Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(sourceFile) + "_ab.tif");
                using (var backupPdf = new Document(sourceFile))
                {
                    // The backup uses the large-image or high-quality resolution, lowered to the
                    // resolution of full-page images in the source.
                    var backupResolutionDpi = GetBackupRasterResolutionDpi(
                        sourceFile,
                        GetConfiguredOutputResolutionDpi(settings, true, forceHighQualityExport));
                    // SkipBlankPages is false so blank pages are kept and the page count still
                    // matches the source.
                    var device = new TiffDevice(new Resolution(backupResolutionDpi), new TiffSettings
                    {
                        SkipBlankPages = false
                    });
                    device.Process(backupPdf, temporaryBackup);
                }

                frDocument.AddImageFile(temporaryBackup, pim, null);
            }
        }

        /// <summary>
        /// Returns the configured maximum when the source cannot be opened, so an unreadable PDF
        /// still gets a render attempt at that resolution.
        /// </summary>
        private static int GetBackupRasterResolutionDpi(string sourceFile, int maxOutputResolutionDpi)
        {
            try
            {
                using var sourcePdf = new Document(sourceFile);
                return GetDocumentRasterSourceResolutionDpi(sourcePdf, maxOutputResolutionDpi);
            }
            catch
            {
                return maxOutputResolutionDpi;
            }
        }

        /// <summary>
        /// High quality always means 300 dpi; otherwise the large-image or normal setting applies,
        /// raised to at least 1 so a zero or negative setting cannot reach the export.
        /// </summary>
        private static int GetConfiguredOutputResolutionDpi(Settings.RedactionSettings settings, bool hasLargeImage, bool forceHighQualityExport = false)
        {
            if (forceHighQualityExport)
            {
                return HighQualityExportResolutionDpi;
            }

            var value = hasLargeImage ? settings.ResolutionLargeImage : settings.Resolution;
            return Math.Max(1, value);
        }

        /// <summary>
        /// High quality always means 85; otherwise the large-image or normal setting applies,
        /// clamped to 1..100, so 0 becomes 1 and 120 becomes 100.
        /// </summary>
        private static int GetConfiguredJpegQuality(Settings.RedactionSettings settings, bool hasLargeImage, bool forceHighQualityExport = false)
        {
            if (forceHighQualityExport)
            {
                return HighQualityExportJpegQuality;
            }

            var value = hasLargeImage ? settings.JpegQualityLargeImage : settings.JpegQuality;
            return Math.Clamp(value, 1, 100);
        }

        /// <summary>
        /// Sets the export parameters and writes the output PDF, deleting any existing file first.
        /// Color mode, MRC mode, no PDF/A, text-under-image mode and source-or-standard resolution
        /// are shared; PDF/UA adds tagging, XMP and compliance; picture settings come from one of
        /// three branches chosen by high-quality, large-image or normal pages. The parameter object
        /// is released in finally.
        /// </summary>
        private void ExportPdf(
            FRDocument frDocument,
            string outputFile,
            IEngine engine,
            Settings.RedactionSettings settings,
            bool enablePdfUa,
            bool hasLargeImage,
            bool forceHighQualityExport,
            int exportResolutionDpi,
            Settings.RedactionImageColorMode sourceColorMode)
        {
            // The export profile replaces the processing profile chosen for OCR before the
            // parameters are created.
            engine.LoadPredefinedProfile(Settings.RedactionAbbyyProfile.TextExtraction_Accuracy.ToString());
            var pdfExportParams = engine.CreatePDFExportParams();
            try
            {
                // Colority follows the color mode detected from the source, or the configured mode
                // when none was detected.
                pdfExportParams.Colority = ToAbbyyColorMode(sourceColorMode);
                pdfExportParams.CorrectColorDepth = true;
                pdfExportParams.MRCMode = settings.AbbyyMrcMode;
                pdfExportParams.PDFAComplianceMode = FREngine.PDFAComplianceModeEnum.PDFACompliance_None;
                pdfExportParams.TextExportMode = FREngine.PDFExportModeEnum.TED_NoPicAndNoPgBg;
                pdfExportParams.ResolutionType = FREngine.PDFResolutionTypeEnum.PRT_SourceOrStandard;
                pdfExportParams.PictureCompressionParams.GrayPictureFormats = 32;

                // With PDF/UA on, no Scenario is set in any branch below.
                if (enablePdfUa)
                {
                    pdfExportParams.PDFFeatures.WriteTaggedPDF = FREngine.ThreeStatePropertyValueEnum.TSPV_Auto;
                    pdfExportParams.PDFFeatures.WriteXmpMetadata = FREngine.ThreeStatePropertyValueEnum.TSPV_Auto;
                    pdfExportParams.PDFFeatures.EnablePDFUACompliance = true;
                }

                // Forced high quality wins over large image; each branch sets resolution, JPEG
                // quality and picture formats, and Scenario only without PDF/UA.
                if (forceHighQualityExport)
                {
                    if (!enablePdfUa)
                    {
                        pdfExportParams.Scenario = FREngine.PDFExportScenarioEnum.ES_TextASOriginalImageForAllOtherRegions;
                    }

                    pdfExportParams.Resolution = exportResolutionDpi;
                    pdfExportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage, forceHighQualityExport);
                    pdfExportParams.PictureCompressionParams.ColorPictureFormats = 1;
                    pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormat;
                }
                else if (hasLargeImage)
                {
                    if (!enablePdfUa)
                    {
                        pdfExportParams.Scenario = settings.AbbyyScenarioLargeImage;
                    }

                    pdfExportParams.Resolution = exportResolutionDpi;
                    pdfExportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage);
                    pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)settings.AbbyyColorPictureFormatLargeImage;
                    pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormatLargeImage;
                }
                else
                {
                    if (!enablePdfUa)
                    {
                        pdfExportParams.Scenario = settings.AbbyyScenario;
                    }

                    pdfExportParams.Resolution = exportResolutionDpi;
                    pdfExportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage);
                    pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)settings.AbbyyColorPictureFormat;
                    pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormat;
                }

                // PDF/UA runs report as statistics and split pages as history.
                var progressType = enablePdfUa ? ProgressTypes.Statistic : ProgressTypes.History;
                _progress.Report(new ProgressMessage("Generating searchable PDF" + (enablePdfUa ? "/UA" : string.Empty) + " for file: " + Path.GetFileName(outputFile), _processId, progressType));
                // Deleting first means a leftover file from an earlier attempt cannot stand in for
                // a failed export.
                DeleteExistingOutput(outputFile);
                frDocument.Export(outputFile, FREngine.FileExportFormatEnum.FEF_PDF, pdfExportParams);
                _progress.Report(new ProgressMessage("Finished PDF generation", _processId, progressType));
            }
            finally
            {
                ReleaseComObject(pdfExportParams);
            }
        }

        /// <summary>
        /// Builds one compound recognition language from the non-default ABBYY OCR settings profile
        /// when it lists codes, else from settings.Languages, else Dutch alone, and sets it on the
        /// recognizer parameters.
        /// </summary>
        private static void ApplyLanguages(IEngine engine, FREngine.PageProcessingParams ppp, Settings.RedactionSettings settings)
        {
            var profileLanguageCodes = GetOcrProfileLanguageCodes(settings);
            // Example: no profile codes and Languages [eng, deu] give "English,German"; an empty
            // or null list gives "Dutch".
            var languageNames = profileLanguageCodes.Count > 0
                ? string.Join(",", profileLanguageCodes.Select(ToAbbyyLanguageName))
                : string.Join(",", (settings.Languages is { Count: > 0 } languages ? languages : [Settings.RedactionOcrLanguage.nld]).Select(ToAbbyyLanguageName));

            var languageDatabase = engine.CreateLanguageDatabase();
            ppp.RecognizerParams.TextLanguage = languageDatabase.CreateCompoundTextLanguage(languageNames);
        }

        /// <summary>
        /// Large-image or high-quality documents always use EngineeringDrawingsProcessing;
        /// otherwise a non-default ABBYY OCR settings profile supplies its profile name when that
        /// is not blank, and settings.AbbyyProfileName covers every other case.
        /// </summary>
        private static string GetProcessingProfileName(Settings.RedactionSettings settings, bool hasLargeImage)
        {
            if (hasLargeImage)
            {
                return Settings.RedactionAbbyyProfile.EngineeringDrawingsProcessing.ToString();
            }

            var ocrSettingsProfile = settings.OcrSettingsProfile;
            if (ocrSettingsProfile is { IsDefault: false } && Settings.RedactionSettings.IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
            {
                var abbyyProfileName = Settings.RedactionSettings.GetOcrSettingsAbbyyProfileName(ocrSettingsProfile);
                if (!string.IsNullOrWhiteSpace(abbyyProfileName))
                {
                    return abbyyProfileName;
                }
            }

            return settings.AbbyyProfileName;
        }

        /// <summary>
        /// Returns an empty list for a missing, default or non-ABBYY profile, which sends
        /// ApplyLanguages to settings.Languages.
        /// </summary>
        private static List<string> GetOcrProfileLanguageCodes(Settings.RedactionSettings settings)
        {
            var ocrSettingsProfile = settings.OcrSettingsProfile;
            if (ocrSettingsProfile is not { IsDefault: false } || !Settings.RedactionSettings.IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
            {
                return [];
            }

            return Settings.RedactionSettings.GetOcrSettingsLanguageCodes(ocrSettingsProfile);
        }

        private static string ToAbbyyLanguageName(Settings.RedactionOcrLanguage language)
            => ToAbbyyLanguageName(language.ToString());

        /// <summary>
        /// Codes not in the table map to English instead of failing, so an unknown setting still
        /// yields a usable language.
        /// </summary>
        private static string ToAbbyyLanguageName(string languageCode)
            => languageCode switch
            {
                "ara" => "Arabic",
                "aze" => "AzeriCyrillic",
                "bul" => "Bulgarian",
                "chi_sim" => "ChinesePRC",
                "hrv" => "Croatian",
                "ces" => "Czech",
                "dan" => "Danish",
                "nld" => "Dutch",
                "eng" => "English",
                "est" => "Estonian",
                "fin" => "Finnish",
                "fra" => "French",
                "deu" => "German",
                "grc" => "Greek",
                "heb" => "Hebrew",
                "hun" => "Hungarian",
                "ind" => "Indonesian",
                "ita" => "Italian",
                "lav" => "Latvian",
                "lit" => "Lithuanian",
                "nor" => "Norwegian",
                "pol" => "Polish",
                "por" => "PortugueseStandard",
                "ron" => "Romanian",
                "rus" => "Russian",
                "slk" => "Slovak",
                "slv" => "Slovenian",
                "spa" => "Spanish",
                "swe" => "Swedish",
                "tur" => "Turkish",
                "ukr" => "Ukrainian",
                "vie" => "Vietnamese",
                _ => "English"
            };

        /// <summary>
        /// Any value not listed maps to source visible colors, the same as Color.
        /// </summary>
        private static FREngine.PictureColorityModeEnum ToAbbyyColorMode(Settings.RedactionImageColorMode colorMode)
            => colorMode switch
            {
                Settings.RedactionImageColorMode.Color => FREngine.PictureColorityModeEnum.PCM_SourceVisibleColors,
                Settings.RedactionImageColorMode.GrayScale => FREngine.PictureColorityModeEnum.PCM_GrayScale,
                Settings.RedactionImageColorMode.Mono => FREngine.PictureColorityModeEnum.PCM_BlackAndWhite,
                _ => FREngine.PictureColorityModeEnum.PCM_SourceVisibleColors
            };

        /// <summary>
        /// The lookup key is the medium path at processing time; if the medium was repointed after
        /// preparation, the lookup misses and the configured ColorMode applies.
        /// </summary>
        private static Settings.RedactionImageColorMode GetSourceColorMode(
            IReadOnlyDictionary<string, Settings.RedactionImageColorMode> sourceColorModes,
            string sourceFile,
            Settings.RedactionSettings settings)
        {
            return sourceColorModes.TryGetValue(sourceFile, out var sourceColorMode)
                ? sourceColorMode
                : settings.ColorMode;
        }

        /// <summary>
        /// Groups the zones by page, adds every zone of a page as a rectangle to one region, paints
        /// that region with removalColor in a single image modification and flushes the page. Pages
        /// without zones are left untouched, and zones whose page index is beyond the page count
        /// are never painted.
        /// </summary>
        private static void PaintRemovalZones(
            FRDocument frDocument,
            List<OcrLine> removalZones,
            IEngine engine,
            int removalColor)
        {
            for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
            {
                var pageZones = removalZones.Where(p => p.PageIndex == pageIndex).ToList();
                if (pageZones.Count == 0)
                {
                    continue;
                }

                var page = frDocument.Pages[pageIndex];
                var region = engine.CreateRegion();
                var imageModification = engine.CreateImageModification();
                try
                {
                    foreach (var zone in pageZones)
                    {
                        // A zone with all four values at most 1 is read as page fractions,
                        // otherwise as percentages, so a percentage zone with every value at most
                        // 1 is also read as fractions.
                        var usesRelativeZone = zone.Left <= 1d && zone.Top <= 1d && zone.Width <= 1d && zone.Height <= 1d;
                        var left = Math.Max(zone.Left, 0d);
                        var top = Math.Max(zone.Top, 0d);
                        var width = zone.Width;
                        var height = zone.Height;

                        if (usesRelativeZone)
                        {
                            height = Math.Min(height, 1d - top);
                            width = Math.Min(width, 1d - left);
                        }
                        else
                        {
                            // Example: Left 10, Top 20, Width 30, Height 5 on a 2480 × 3508 pixel
                            // page become 0.1, 0.2, 0.3 and 0.05, giving rectangle (248, 701, 992,
                            // 877); width and height are first cut so the zone ends at the page
                            // edge.
                            height = Math.Min(height, 100d - top) / 100;
                            width = Math.Min(width, 100d - left) / 100;
                            left /= 100;
                            top /= 100;
                        }

                        // Rectangle corners are left, top, right and bottom in pixels, truncated
                        // toward zero.
                        region.AddRect(
                            (int)(left * page.Layout.Width),
                            (int)(top * page.Layout.Height),
                            (int)((left + width) * page.Layout.Width),
                            (int)((top + height) * page.Layout.Height));
                    }

                    // One paint operation per page covers all its zones.
                    imageModification.AddPaintRegion(region, removalColor);
                    page.ImageDocument.Modify(imageModification);
                    page.Flush(true);
                }
                finally
                {
                    ReleaseComObject(imageModification);
                    ReleaseComObject(region);
                }
            }
        }

        /// <summary>
        /// Stops at the first large page; one is enough to switch the document to large-image
        /// settings.
        /// </summary>
        private static bool ContainsLargeFormatPage(FRDocument frDocument)
        {
            for (int i = 0; i < frDocument.Pages.Count; i++)
            {
                if (IsLargeFormatPage(frDocument.Pages[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the lowest of the configured maximum and each page's lower X/Y image resolution,
        /// so the export never upsamples. Example: maximum 300 with pages at 200 and 400 dpi gives
        /// 200. Pages whose image cannot be read are skipped.
        /// </summary>
        private static int GetAbbyyExportResolutionDpi(FRDocument frDocument, int maxOutputResolutionDpi)
        {
            var effectiveResolutionDpi = Math.Max(1, maxOutputResolutionDpi);

            for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
            {
                try
                {
                    var image = frDocument.Pages[pageIndex].ImageDocument.BlackWhiteImage;
                    var sourceResolutionDpi = Math.Min(
                        Math.Max(1, image.XResolution),
                        Math.Max(1, image.YResolution));
                    if (sourceResolutionDpi > 0 && sourceResolutionDpi < effectiveResolutionDpi)
                    {
                        effectiveResolutionDpi = sourceResolutionDpi;
                    }
                }
                catch
                {
                }
            }

            return effectiveResolutionDpi;
        }

        /// <summary>
        /// Converts the page image size to inches with the X resolution for both sides. Example:
        /// 3000 × 4200 pixels at 300 dpi is 10 × 14 inches; the longer side exceeds 13.69, so the
        /// page counts as large. Any error gives false.
        /// </summary>
        private static bool IsLargeFormatPage(IFRPage page)
        {
            const double oversizedPageWidthInches = 10.27d;
            const double oversizedPageHeightInches = 13.69d;

            try
            {
                var image = page.ImageDocument.BlackWhiteImage;
                var resolution = Math.Max(1, image.XResolution);
                var widthInInches = image.Width / (double)resolution;
                var heightInInches = image.Height / (double)resolution;
                var minimumSide = Math.Min(widthInInches, heightInInches);
                var maximumSide = Math.Max(widthInInches, heightInInches);

                return minimumSide > oversizedPageWidthInches || maximumSide > oversizedPageHeightInches;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Charges, per page, the page area in square inches divided by 97, at least 1 unit. Width
        /// and height are each divided by the resolution in integer arithmetic before multiplying.
        /// Example: 2480 × 3508 pixels at 300 dpi give 8 × 11 = 88, which is below 97 and so 1
        /// unit; 7200 × 9600 at 200 dpi give 36 × 48 = 1728, so 17 units.
        /// </summary>
        private static (int Anonymized, int Pages) CalculateUsage(FRDocument frDocument)
        {
            var total = 0;
            var pages = 0;
            for (int i = 0; i < frDocument.Pages.Count; i++)
            {
                var image = frDocument.Pages[i].ImageDocument.BlackWhiteImage;
                var dpi = Math.Max(1, image.XResolution);
                var squareInches = (image.Width / dpi) * (image.Height / dpi);
                total += Math.Max(squareInches / 97, 1);
                pages++;
            }

            return (total, pages);
        }

        /// <summary>
        /// Checks each current export document for a single .pdf medium, scrubs its OCR results,
        /// detects its color mode and resets its output flags. A failure ignores that document when
        /// the workflow allows it and another export document exists, and otherwise stops the run.
        /// Documents already marked Ignored are visited too.
        /// </summary>
        private void PrepareInputDocuments(
            IDocumentProcess docProcess,
            Settings.RedactionSettings settings,
            IDictionary<string, Settings.RedactionImageColorMode> sourceColorModes,
            bool ignoreErrorDocuments)
        {
            foreach (var doc in docProcess.CurrentExportDocuments.ToList())
            {
                try
                {
                    _ct.ThrowIfCancellationRequested();
                    if (doc.Media.Count != 1)
                    {
                        throw new Exception("Redaction is not supported for documents with multiple media. Please merge media first.");
                    }

                    var medium = doc.Media[0];
                    if (!Path.GetExtension(medium.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Redaction can only be applied to PDF input.");
                    }

                    ScrubOcrResultsInRemovalZones(doc);

                    var originalFileName = medium.FileName;
                    Settings.RedactionImageColorMode? detectedColorMode = null;
                    // Detection reads and scans the whole file, so the heartbeat keeps progress
                    // visible on large inputs.
                    ExecuteWithProgressHeartbeat(
                        Path.GetFileName(originalFileName),
                        "detecting source color mode",
                        () => detectedColorMode = TryDetectPdfIntrinsicColorMode(originalFileName));
                    // An undecided detection falls back to the configured color mode.
                    var sourceColorMode = detectedColorMode ?? settings.ColorMode;

                    // Keyed by the path before redaction, the same path GetSourceColorMode sees
                    // unless the medium is repointed.
                    sourceColorModes[originalFileName] = sourceColorMode;
                    _progress.Report(new ProgressMessage(
                        $"Detected redaction source color mode {sourceColorMode}: {Path.GetFileName(originalFileName)}",
                        _processId,
                        ProgressTypes.Statistic));
                    // ??= keeps the first value across repeated runs, so a second redaction still
                    // refers to the first source.
                    medium.FileNameUnmodified ??= originalFileName;
                    medium.FileNameUnredacted ??= originalFileName;
                    // These flags are reset here and set again by MarkRedactionOutput after
                    // export.
                    medium.IsGenerated = false;
                    medium.IsPdfRegenerated = false;
                    medium.IsOriginalPdfTagged = false;
                    medium.IsPreventPdfGeneration = false;
                    medium.IsForceStandardTextExtraction = false;
                }
                catch (Exception ex)
                {
                    if (ignoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Ignored;
                        doc.DocumentState.Note = ex.Message;
                        _progress.Report(new ProgressMessage(
                            "Error preparing redaction source: " + doc.Media.FirstOrDefault()?.FileName + ". Document will be ignored from further processing. Message: " + ex.Message,
                            _processId,
                            ProgressTypes.Error));
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Ranks Color above GrayScale above Mono and returns the higher of the two, so the result
        /// does not depend on argument order. Example: Mono with GrayScale gives GrayScale.
        /// </summary>
        private static Settings.RedactionImageColorMode CombineColorModes(
            Settings.RedactionImageColorMode current,
            Settings.RedactionImageColorMode next)
        {
            if (current == Settings.RedactionImageColorMode.Color || next == Settings.RedactionImageColorMode.Color)
            {
                return Settings.RedactionImageColorMode.Color;
            }

            if (current == Settings.RedactionImageColorMode.GrayScale || next == Settings.RedactionImageColorMode.GrayScale)
            {
                return Settings.RedactionImageColorMode.GrayScale;
            }

            return Settings.RedactionImageColorMode.Mono;
        }

        /// <summary>
        /// Returns Color, GrayScale or Mono judged from raw file content, or null when it cannot
        /// decide; any exception also gives null, and callers then use the configured mode.
        /// </summary>
        internal static Settings.RedactionImageColorMode? TryDetectPdfIntrinsicColorMode(string inputFile)
        {
            if (!Path.GetExtension(inputFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Cheap byte scan first: a color space marker anywhere in the file means Color,
                // so the full-document parse can be skipped.
                if (ContainsExplicitPdfColorMarker(inputFile))
                {
                    return Settings.RedactionImageColorMode.Color;
                }

                // Latin1 maps each byte to one character, so string offsets equal byte offsets,
                // which EnumerateDecodedFlateStreams relies on.
                var bytes = File.ReadAllBytes(inputFile);
                var text = Encoding.Latin1.GetString(bytes);
                // Each match is an image dictionary: /Subtype /Image followed by at most 1600
                // characters, stopping before endobj.
                var imageMatches = Regex.Matches(text, @"/Subtype\s*/Image(?:(?!endobj).){0,1600}", RegexOptions.Singleline);
                if (imageMatches.Count == 0)
                {
                    // Without image objects, a declared color space means Color; otherwise the
                    // decoded content streams are checked for explicit color operators.
                    if (ContainsColorSpaceReference(text))
                    {
                        return Settings.RedactionImageColorMode.Color;
                    }

                    return TryDetectPdfContentStreamColorMode(bytes, text);
                }

                // Besides each image dictionary, the rest of the document is checked for color
                // spaces and content stream color operators.
                var imageDictionaryStripped = Regex.Replace(
                    text,
                    @"/Subtype\s*/Image(?:(?!endobj).){0,1600}",
                    string.Empty,
                    RegexOptions.Singleline);

                var contentStreamMode = TryDetectPdfContentStreamColorMode(bytes, text);

                // Color space names outside the image dictionaries with no content operator leave
                // the result undecided.
                if (ContainsColorSpaceReference(imageDictionaryStripped) && contentStreamMode == null)
                {
                    return null;
                }

                // Starts at Mono; only content operators and gray images raise the result.
                var detectedMode = Settings.RedactionImageColorMode.Mono;

                if (contentStreamMode != null)
                {
                    detectedMode = CombineColorModes(detectedMode, contentStreamMode.Value);
                }

                foreach (Match imageMatch in imageMatches)
                {
                    var imageText = imageMatch.Value;
                    if (ContainsColorSpaceReference(imageText))
                    {
                        return Settings.RedactionImageColorMode.Color;
                    }

                    if (imageText.Contains("/Indexed", StringComparison.Ordinal))
                    {
                        // Indexed palette images can resolve to any base palette, so no mode is
                        // inferred from them; the caller's setting applies.
                        return null;
                    }

                    // Example: "/BitsPerComponent 8" gives 8; a missing entry gives 0.
                    var bitsPerComponentMatch = Regex.Match(imageText, @"/BitsPerComponent\s+(\d+)");
                    var bitsPerComponent = bitsPerComponentMatch.Success
                        ? int.Parse(bitsPerComponentMatch.Groups[1].Value)
                        : 0;

                    // 1-bit images and CCITT or JBIG2 images are bilevel and leave the result
                    // unchanged.
                    if (bitsPerComponent == 1 || imageText.Contains("/CCITTFaxDecode", StringComparison.Ordinal) || imageText.Contains("/JBIG2Decode", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (imageText.Contains("/DeviceGray", StringComparison.Ordinal))
                    {
                        detectedMode = CombineColorModes(
                            detectedMode,
                            Settings.RedactionImageColorMode.GrayScale);
                        continue;
                    }

                    // Any other image, such as an 8-bit image without a recognized color space,
                    // leaves the result undecided.
                    return null;
                }

                return detectedMode;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the decoded Flate streams that are not images for explicit RGB, gray and
        /// CMYK color operators. Returns <c>null</c> when no color operator is found.
        /// </summary>
        private static Settings.RedactionImageColorMode? TryDetectPdfContentStreamColorMode(byte[] bytes, string text)
        {
            // Starts at Mono; a single operator changes the result from null to a mode.
            var detectedMode = Settings.RedactionImageColorMode.Mono;
            var sawColorOperator = false;

            foreach (var content in EnumerateDecodedFlateStreams(bytes, text))
            {
                // Example: "1 0 0 rg" gives Color and returns at once; "0.5 0.5 0.5 RG" gives
                // GrayScale.
                foreach (Match match in Regex.Matches(
                    content,
                    @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+(?:rg|RG)(?!\S)",
                    RegexOptions.CultureInvariant))
                {
                    sawColorOperator = true;
                    detectedMode = CombineColorModes(detectedMode, DetectRgbOperatorColorMode(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value));
                    if (detectedMode == Settings.RedactionImageColorMode.Color)
                    {
                        return detectedMode;
                    }
                }

                // Example: "0 g" gives Mono and "0.3 G" gives GrayScale; gray operators cannot
                // give Color, so there is no early return.
                foreach (Match match in Regex.Matches(
                    content,
                    @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+(?:g|G)(?!\S)",
                    RegexOptions.CultureInvariant))
                {
                    sawColorOperator = true;
                    detectedMode = CombineColorModes(detectedMode, DetectGrayOperatorColorMode(match.Groups[1].Value));
                }

                // Example: "0 0 0 1 k" gives Mono, "0 0 0 0.4 K" gives GrayScale and "0.2 0 0 0 k"
                // gives Color.
                foreach (Match match in Regex.Matches(
                    content,
                    @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+(?:k|K)(?!\S)",
                    RegexOptions.CultureInvariant))
                {
                    sawColorOperator = true;
                    detectedMode = CombineColorModes(detectedMode, DetectCmykOperatorColorMode(
                        match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value));
                    if (detectedMode == Settings.RedactionImageColorMode.Color)
                    {
                        return detectedMode;
                    }
                }
            }

            // null tells the caller there was no evidence, which differs from a Mono finding.
            return sawColorOperator ? detectedMode : null;
        }

        /// <summary>
        /// Lazily yields the decoded text of each Flate stream whose dictionary is not an image.
        /// The 500 characters before each "stream" keyword stand in for its dictionary and must
        /// name /FlateDecode and a resolvable /Length. Streams whose declared end lies past the
        /// file, and streams that fail to decompress, are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateDecodedFlateStreams(byte[] bytes, string text)
        {
            var streamLengthReferences = ExtractStreamLengthReferences(text);
            int searchIndex = 0;
            while ((searchIndex = text.IndexOf("stream", searchIndex, StringComparison.Ordinal)) >= 0)
            {
                // The "stream" inside "endstream" still has the dictionary of the stream it ends
                // in its window, so it is passed over.
                if (text.AsSpan(0, searchIndex).EndsWith("end", StringComparison.Ordinal))
                {
                    searchIndex += "stream".Length;
                    continue;
                }

                // The window may reach into earlier objects when the dictionary is short.
                var dictionaryStart = Math.Max(0, searchIndex - 500);
                var dictionary = text[dictionaryStart..searchIndex];
                if (!dictionary.Contains("/FlateDecode", StringComparison.Ordinal))
                {
                    searchIndex += "stream".Length;
                    continue;
                }

                if (!TryGetStreamLength(dictionary, streamLengthReferences, out var declaredLength))
                {
                    searchIndex += "stream".Length;
                    continue;
                }

                // The keyword may be followed by CRLF, LF or a lone CR; data starts after it.
                var dataStart = searchIndex + "stream".Length;
                if (dataStart < text.Length && text[dataStart] == '\r')
                {
                    dataStart++;
                }

                if (dataStart < text.Length && text[dataStart] == '\n')
                {
                    dataStart++;
                }

                var dataEnd = dataStart + declaredLength;

                // A declared length past the end of the file skips the stream instead of reading
                // beyond the array.
                if (dataEnd > bytes.Length)
                {
                    searchIndex += "stream".Length;
                    continue;
                }

                // Image streams are jumped over whole, so their binary data is never decoded or
                // scanned.
                if (Regex.IsMatch(dictionary, @"/Subtype\s*/Image\b", RegexOptions.CultureInvariant))
                {
                    searchIndex = dataEnd;
                    continue;
                }

                // A stream that fails to decompress is skipped without failing the detection.
                string? decoded = null;
                try
                {
                    using var compressedStream = new MemoryStream(bytes, dataStart, dataEnd - dataStart);
                    using var zlibStream = new ZLibStream(compressedStream, CompressionMode.Decompress);
                    using var decodedStream = new MemoryStream();
                    zlibStream.CopyTo(decodedStream);
                    decoded = Encoding.Latin1.GetString(decodedStream.ToArray());
                }
                catch
                {
                }

                if (decoded != null)
                {
                    yield return decoded;
                }

                // Resuming after the data keeps bytes inside the stream from being read as
                // keywords.
                searchIndex = dataEnd;
            }
        }

        /// <summary>
        /// Scans the file in 64 KB blocks for any of the color space names and returns on the first
        /// hit, reading no further; the rented buffer goes back to the pool in every case,
        /// including exceptions.
        /// </summary>
        internal static bool ContainsExplicitPdfColorMarker(string inputFile)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(PdfColorScanBlockSize + PdfColorScanOverlap);
            try
            {
                using var stream = new FileStream(
                    inputFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    PdfColorScanBlockSize,
                    FileOptions.SequentialScan);

                var carried = 0;
                while (true)
                {
                    // Reads after the carried bytes; carried is at most 32, so the block fits in
                    // the rented buffer.
                    var read = stream.Read(buffer, carried, PdfColorScanBlockSize);
                    if (read == 0)
                    {
                        return false;
                    }

                    var filled = carried + read;
                    var window = buffer.AsSpan(0, filled);
                    foreach (var marker in ExplicitPdfColorMarkers)
                    {
                        if (window.IndexOf(marker) >= 0)
                        {
                            return true;
                        }
                    }

                    // Keep the tail so a marker straddling the block boundary is still found.
                    carried = Math.Min(PdfColorScanOverlap, filled);
                    // The last carried bytes move to the buffer start, ahead of the next block.
                    window[^carried..].CopyTo(buffer);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Reports the start, runs the operation on the calling thread and, while it runs, reports
        /// the elapsed time every 30 seconds from a timer callback. The finished flag, set under
        /// the same lock the callback takes, stops heartbeats once the operation returns or throws;
        /// exceptions from the operation propagate unchanged.
        /// </summary>
        private void ExecuteWithProgressHeartbeat(string documentName, string operationDescription, Action operation)
        {
            var started = DateTime.UtcNow;
            var heartbeatSync = new object();
            var finished = false;
            _progress.Report(new ProgressMessage(
                $"Redaction progress {documentName}: {operationDescription}.",
                _processId,
                ProgressTypes.Statistic));

            // Report failures inside the callback are swallowed, so a broken progress sink cannot
            // fault the timer thread.
            using var heartbeat = new Timer(_ =>
            {
                lock (heartbeatSync)
                {
                    if (finished)
                    {
                        return;
                    }

                    try
                    {
                        var elapsed = DateTime.UtcNow - started;
                        _progress.Report(new ProgressMessage(
                            $"Redaction progress {documentName}: still {operationDescription} ({elapsed.TotalSeconds:0} seconds elapsed).",
                            _processId,
                            ProgressTypes.Statistic));
                    }
                    catch
                    {
                    }
                }
            }, null, ProgressHeartbeatInterval, ProgressHeartbeatInterval);

            try
            {
                operation();
            }
            finally
            {
                lock (heartbeatSync)
                {
                    finished = true;
                }
            }
        }

        /// <summary>
        /// Maps object numbers to integers for objects whose whole body is one number. Example: "12
        /// 0 obj 3456 endobj" maps "12" to 3456. Only generation 0 counts, and a later object with
        /// the same number overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, int> ExtractStreamLengthReferences(string text)
        {
            var references = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Match match in Regex.Matches(text, @"(?ms)(\d+)\s+0\s+obj\s*(\d+)\s*endobj"))
            {
                references[match.Groups[1].Value] = int.Parse(match.Groups[2].Value);
            }

            return references;
        }

        /// <summary>
        /// Tries the indirect form first and resolves it through the map; otherwise it parses the
        /// first direct integer after /Length.
        /// </summary>
        private static bool TryGetStreamLength(
            string dictionary,
            IReadOnlyDictionary<string, int> streamLengthReferences,
            out int length)
        {
            length = 0;

            var indirectLengthMatch = Regex.Match(dictionary, @"/Length\s+(\d+)\s+0\s+R");
            if (indirectLengthMatch.Success
                && streamLengthReferences.TryGetValue(indirectLengthMatch.Groups[1].Value, out length))
            {
                return true;
            }

            var directLengthMatch = Regex.Match(dictionary, @"/Length\s+(\d+)(?!\s+0\s+R)");
            return directLengthMatch.Success && int.TryParse(directLengthMatch.Groups[1].Value, out length);
        }

        /// <summary>
        /// Components differing by more than 0.01 mean Color; otherwise the red value decides
        /// between Mono and GrayScale. Example: 0.2, 0.205, 0.2 gives GrayScale.
        /// </summary>
        private static Settings.RedactionImageColorMode DetectRgbOperatorColorMode(
            string redValue,
            string greenValue,
            string blueValue)
        {
            var red = ParsePdfColorValue(redValue);
            var green = ParsePdfColorValue(greenValue);
            var blue = ParsePdfColorValue(blueValue);

            if (Math.Abs(red - green) > 0.01d || Math.Abs(red - blue) > 0.01d || Math.Abs(green - blue) > 0.01d)
            {
                return Settings.RedactionImageColorMode.Color;
            }

            return IsPdfMonoTone(red)
                ? Settings.RedactionImageColorMode.Mono
                : Settings.RedactionImageColorMode.GrayScale;
        }

        /// <summary>
        /// Only black or white within 0.01 counts as Mono; every other level is GrayScale.
        /// </summary>
        private static Settings.RedactionImageColorMode DetectGrayOperatorColorMode(string grayValue)
        {
            var gray = ParsePdfColorValue(grayValue);
            return IsPdfMonoTone(gray)
                ? Settings.RedactionImageColorMode.Mono
                : Settings.RedactionImageColorMode.GrayScale;
        }

        /// <summary>
        /// Any cyan, magenta or yellow above 0.01 means Color; otherwise the black value decides
        /// between Mono and GrayScale.
        /// </summary>
        private static Settings.RedactionImageColorMode DetectCmykOperatorColorMode(
            string cyanValue,
            string magentaValue,
            string yellowValue,
            string blackValue)
        {
            var cyan = ParsePdfColorValue(cyanValue);
            var magenta = ParsePdfColorValue(magentaValue);
            var yellow = ParsePdfColorValue(yellowValue);
            var black = ParsePdfColorValue(blackValue);

            if (cyan > 0.01d || magenta > 0.01d || yellow > 0.01d)
            {
                return Settings.RedactionImageColorMode.Color;
            }

            return IsPdfMonoTone(black)
                ? Settings.RedactionImageColorMode.Mono
                : Settings.RedactionImageColorMode.GrayScale;
        }

        /// <summary>
        /// Unparsable text gives 0, which counts as Mono; other values are clamped to 0..1, so
        /// "1.5" becomes 1.
        /// </summary>
        private static double ParsePdfColorValue(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? Math.Clamp(number, 0d, 1d)
                : 0d;
        }

        /// <summary>
        /// Within 0.01 of 0 or of 1.
        /// </summary>
        private static bool IsPdfMonoTone(double value)
            => value <= 0.01d || value >= 0.99d;

        private static bool ContainsColorSpaceReference(string value)
        {
            return value.Contains("/DeviceRGB", StringComparison.Ordinal)
                || value.Contains("/DeviceCMYK", StringComparison.Ordinal)
                || value.Contains("/ICCBased", StringComparison.Ordinal)
                || value.Contains("/Separation", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the lowest per-page result, starting from the configured maximum raised to at
        /// least 1.
        /// </summary>
        private static int GetDocumentRasterSourceResolutionDpi(Document document, int maxOutputResolutionDpi)
        {
            var effectiveResolutionDpi = Math.Max(1, maxOutputResolutionDpi);
            foreach (var page in document.Pages)
            {
                var pageResolutionDpi = GetRasterSourceResolutionDpi(page, maxOutputResolutionDpi);
                if (pageResolutionDpi < effectiveResolutionDpi)
                {
                    effectiveResolutionDpi = pageResolutionDpi;
                }
            }

            return effectiveResolutionDpi;
        }

        /// <summary>
        /// Takes the lower of the configured maximum and the resolution of a full-page image, then
        /// caps it by the page size. Example: an 842-point A4 side allows 2304000 / 842 = 2736 dpi,
        /// so 300 stays; a 3370-point drawing caps at 683 dpi. The result is never below 10.
        /// </summary>
        private static int GetRasterSourceResolutionDpi(Page page, int maxOutputResolutionDpi)
        {
            var effectiveResolutionDpi = Math.Max(1, maxOutputResolutionDpi);
            var fullPageImageResolution = TryGetFullPageImageResolutionDpi(page);
            if (fullPageImageResolution is { } sourceResolutionDpi
                && sourceResolutionDpi < effectiveResolutionDpi)
            {
                effectiveResolutionDpi = sourceResolutionDpi;
            }

            var pageSize = GetPdfPageSize(page);
            var longestPageSideInPoints = Math.Max(pageSize.Width, pageSize.Height);
            if (longestPageSideInPoints <= 0d)
            {
                return effectiveResolutionDpi;
            }

            // Caps the resolution so the longest side of the raster image stays within 32000 pixels.
            var maximumResolutionDpi = (int)Math.Floor(2304000d / longestPageSideInPoints);
            return Math.Max(10, Math.Min(effectiveResolutionDpi, maximumResolutionDpi));
        }

        /// <summary>
        /// Returns the resolution of the image placement covering the most page area, considering
        /// only placements covering at least 75%; null when none qualifies, the page area is not
        /// positive or the absorber fails.
        /// </summary>
        private static int? TryGetFullPageImageResolutionDpi(Page page)
        {
            var pageSize = GetPdfPageSize(page);
            var pagePointArea = pageSize.Width * pageSize.Height;
            if (pagePointArea <= 0d)
            {
                return null;
            }

            try
            {
                var absorber = new ImagePlacementAbsorber();
                page.Accept(absorber);

                int? bestResolutionDpi = null;
                var bestCoverage = 0d;
                foreach (var imagePlacement in absorber.ImagePlacements)
                {
                    // Example: a 612 × 792 page has area 484,704; a 600 × 780 image covers about
                    // 0.97 and qualifies, while a 300 × 400 image covers about 0.25 and is
                    // ignored.
                    var coverage = imagePlacement.Rectangle.Width * imagePlacement.Rectangle.Height / pagePointArea;
                    if (coverage < FullPageImageCoverageThreshold)
                    {
                        continue;
                    }

                    var resolution = imagePlacement.Resolution;
                    var resolutionDpi = Math.Min(Math.Max(1, resolution.X), Math.Max(1, resolution.Y));
                    // A larger coverage replaces the result outright; a later image within 0.05 of
                    // the best coverage, but not larger, can only lower it.
                    if (coverage > bestCoverage)
                    {
                        bestCoverage = coverage;
                        bestResolutionDpi = resolutionDpi;
                    }
                    else if (Math.Abs(coverage - bestCoverage) < 0.05d && bestResolutionDpi.HasValue)
                    {
                        bestResolutionDpi = Math.Min(bestResolutionDpi.Value, resolutionDpi);
                    }
                }

                return bestResolutionDpi;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saves every page of the PDF as its own one-page file next to the source, normalizing
        /// each file's catalog version, and registers each file for cleanup as soon as it exists.
        /// It reads a normalized copy when needed and deletes that copy in finally.
        /// </summary>
        private static List<string> SplitPdfPages(string fileName, ICollection<string> cleanupFiles)
        {
            var results = new List<string>();
            var outputDirectory = Path.GetDirectoryName(fileName) ?? Path.GetTempPath();
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var normalizedSourceFileName = CreateNormalizedPdfSourceCopy(fileName);
            try
            {
                using var pdfDocument = new Document(normalizedSourceFileName);
                for (int pageNumber = 1; pageNumber <= pdfDocument.Pages.Count; pageNumber++)
                {
                    // Example: scan.pdf gives scan_s1.pdf, scan_s2.pdf and so on; an existing file
                    // of that name is deleted first.
                    var splitFileName = Path.Combine(outputDirectory, $"{baseName}_s{pageNumber}.pdf");
                    DeleteExistingOutput(splitFileName);
                    using var splitDocument = new Document();
                    // Aspose page numbers start at 1.
                    splitDocument.Pages.Add(pdfDocument.Pages[pageNumber]);
                    splitDocument.Save(splitFileName);
                    TryNormalizePdfCatalogVersion(splitFileName);
                    results.Add(splitFileName);
                    cleanupFiles.Add(splitFileName);
                }

                return results;
            }
            finally
            {
                DeleteTemporarySourceCopy(fileName, normalizedSourceFileName);
            }
        }

        /// <summary>
        /// Opens the first file as the base document and appends the pages of the others in list
        /// order, so page order follows the split order. The appended documents stay open until
        /// after Save and are disposed in finally. An empty list throws before any file is touched.
        /// </summary>
        private static void MergePdfPages(IReadOnlyList<string> files, string outputFile)
        {
            if (files.Count == 0)
            {
                throw new Exception("No split PDF pages were generated for redaction fallback.");
            }

            DeleteExistingOutput(outputFile);
            using var output = new Document(files[0]);
            var openedFiles = new List<Document>();
            try
            {
                for (int i = 1; i < files.Count; i++)
                {
                    var split = new Document(files[i]);
                    openedFiles.Add(split);
                    output.Pages.Add(split.Pages);
                }

                output.Save(outputFile);
                TryNormalizePdfCatalogVersion(outputFile);
            }
            finally
            {
                foreach (var file in openedFiles)
                {
                    file.Dispose();
                }
            }
        }

        /// <summary>
        /// Example: scan_s3.pdf gives scan_s3_cap.pdf in the same directory.
        /// </summary>
        private static string BuildAbbyyOutputFileName(string sourceFile)
        {
            return Path.Combine(
                Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(sourceFile) + "_cap.pdf");
        }

        /// <summary>
        /// Gives _red for whole-document outputs and _redfb for split/merge outputs. Examples:
        /// scan.pdf becomes scan_red.pdf or scan_redfb.pdf; scan_red.pdf on the fallback becomes
        /// scan_redfb.pdf, and scan_redfb.pdf on the whole-document path becomes scan_red.pdf. The
        /// suffix check ignores case.
        /// </summary>
        private static string BuildRedactionOutputFileName(string sourceFile, bool isFallbackOutput)
        {
            var directory = Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath();
            var baseName = Path.GetFileNameWithoutExtension(sourceFile);

            // A repeated redaction run must not compound suffixes (eg _red_red, _red_redfb);
            // an existing redaction suffix is replaced by the one for this output.
            if (baseName.EndsWith("_redfb", StringComparison.OrdinalIgnoreCase))
            {
                if (!isFallbackOutput)
                {
                    baseName = baseName[..^"_redfb".Length] + "_red";
                }
            }
            else if (baseName.EndsWith("_red", StringComparison.OrdinalIgnoreCase))
            {
                if (isFallbackOutput)
                {
                    baseName = baseName[..^"_red".Length] + "_redfb";
                }
            }
            else
            {
                baseName += isFallbackOutput ? "_redfb" : "_red";
            }

            return Path.Combine(directory, baseName + ".pdf");
        }

        private static void DeleteExistingOutput(string outputFile)
        {
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }
        }

        /// <summary>
        /// Returns an empty list when the path is not an existing PDF, which makes VerifyPageSizes
        /// skip its check; opening errors propagate.
        /// </summary>
        private static IReadOnlyList<PdfPageSize> GetPdfPageSizes(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName) || !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<PdfPageSize>();
            }

            var normalizedSourceFileName = CreateNormalizedPdfSourceCopy(fileName);
            try
            {
                using var pdfDocument = new Document(normalizedSourceFileName);
                var pageSizes = new List<PdfPageSize>(pdfDocument.Pages.Count);
                foreach (var page in pdfDocument.Pages)
                {
                    pageSizes.Add(GetPdfPageSize(page));
                }

                return pageSizes;
            }
            finally
            {
                DeleteTemporarySourceCopy(fileName, normalizedSourceFileName);
            }
        }

        /// <summary>
        /// Uses the MediaBox in points and falls back to PageInfo when either side is not positive.
        /// </summary>
        private static PdfPageSize GetPdfPageSize(Page page)
        {
            var width = page.MediaBox.Width;
            var height = page.MediaBox.Height;
            if (width <= 0d || height <= 0d)
            {
                width = page.PageInfo.Width;
                height = page.PageInfo.Height;
            }

            return new PdfPageSize(width, height);
        }

        /// <summary>
        /// Throws when the output has a different page count or any page differs in size beyond the
        /// tolerance; a null or empty expectation skips the check.
        /// </summary>
        private static void VerifyPageSizes(string fileName, IReadOnlyList<PdfPageSize>? expectedPageSizes)
        {
            if (expectedPageSizes == null || expectedPageSizes.Count == 0)
            {
                return;
            }

            // The output is normalized before Aspose opens it.
            TryNormalizePdfCatalogVersion(fileName);
            using var pdfDocument = new Document(fileName);
            if (pdfDocument.Pages.Count != expectedPageSizes.Count)
            {
                throw new Exception(
                    $"ABBYY redaction output page count changed from {expectedPageSizes.Count} to {pdfDocument.Pages.Count}.");
            }

            for (int pageIndex = 1; pageIndex <= pdfDocument.Pages.Count; pageIndex++)
            {
                var expected = expectedPageSizes[pageIndex - 1];
                var actual = GetPdfPageSize(pdfDocument.Pages[pageIndex]);
                if (!IsSamePageSize(expected, actual))
                {
                    throw new Exception(
                        $"ABBYY redaction output page {pageIndex} changed size from {expected.Width:0.##}x{expected.Height:0.##}pt to {actual.Width:0.##}x{actual.Height:0.##}pt.");
                }
            }
        }

        /// <summary>
        /// Example: expected 595 × 842 matches 600 × 842 and, turned, 842 × 595; 601 × 842 does not
        /// match.
        /// </summary>
        private static bool IsSamePageSize(PdfPageSize expected, PdfPageSize actual)
        {
            if (Math.Abs(expected.Width - actual.Width) <= PageSizeTolerancePoints &&
                Math.Abs(expected.Height - actual.Height) <= PageSizeTolerancePoints)
            {
                return true;
            }

            // Swapped width and height also count as the same size.
            return Math.Abs(expected.Width - actual.Height) <= PageSizeTolerancePoints &&
                   Math.Abs(expected.Height - actual.Width) <= PageSizeTolerancePoints;
        }

        /// <summary>
        /// Throws when the export left no file or Aspose reports the file as not PDF/UA compliant;
        /// called only after the metadata and annotation updates, so it checks the final file.
        /// </summary>
        private static void VerifyPdfUa(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("ABBYY whole-document PDF/UA export did not produce an output file.", fileName);
            }

            TryNormalizePdfCatalogVersion(fileName);
            using var pdfDocument = new Document(fileName);
            if (!pdfDocument.IsPdfUaCompliant)
            {
                throw new Exception("The redacted output PDF is not PDF/UA compliant after ABBYY whole-document export.");
            }
        }

        /// <summary>
        /// For each medium, removes that medium's zones from every OCR page with the same page
        /// index.
        /// </summary>
        private static void ScrubOcrResultsInRemovalZones(WorkflowDocument doc)
        {
            if (doc.Media.Count == 0)
            {
                return;
            }

            for (int mediaIndex = 0; mediaIndex < doc.Media.Count; mediaIndex++)
            {
                var removalZones = CollectRemovalZones(doc, mediaIndex);
                if (removalZones.Count == 0)
                {
                    continue;
                }

                foreach (var ocrResult in doc.Media[mediaIndex].OcrResults)
                {
                    foreach (var page in ocrResult.Pages)
                    {
                        var zonesForPage = removalZones.Where(p => p.PageIndex == page.PageIndex).ToList();
                        if (zonesForPage.Count > 0)
                        {
                            page.RemoveZones(zonesForPage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the zone lines themselves, not copies, from every extraction result with
        /// alternatives that belong to the given medium and pass IsUsableZone.
        /// </summary>
        private static List<OcrLine> CollectRemovalZones(WorkflowDocument doc, int mediaIndex)
        {
            var results = new List<OcrLine>();
            if (doc.ExtractionResults?.Results == null)
            {
                return results;
            }

            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                foreach (var alternative in extractionResult.Alternatives.Where(p => p.MediaIndex == mediaIndex && IsUsableZone(p.Line)))
                {
                    results.Add(alternative.Line);
                }
            }

            return results;
        }

        /// <summary>
        /// Same selection as CollectRemovalZones, but each line is cloned and its text replaced
        /// with the description value, so the extraction results keep their own text.
        /// </summary>
        private static List<RemovalZone> CollectRemovalZonesWithDescriptions(WorkflowDocument doc, int mediaIndex)
        {
            var results = new List<RemovalZone>();
            if (doc.ExtractionResults?.Results == null)
            {
                return results;
            }

            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                foreach (var alternative in extractionResult.Alternatives.Where(p => p.MediaIndex == mediaIndex && IsUsableZone(p.Line)))
                {
                    var zone = ObjectCopier.Clone(alternative.Line);
                    // A blank description becomes a single space.
                    zone.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue)
                        ? " "
                        : alternative.DescriptionValue;
                    results.Add(new RemovalZone
                    {
                        Line = zone,
                        IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// A zone needs at least one word, finite coordinates and a positive size.
        /// </summary>
        private static bool IsUsableZone(OcrLine line)
        {
            if (line?.Words?.Any() != true)
            {
                return false;
            }

            if (!IsValidZoneGeometry(line))
            {
                return false;
            }

            // A zone spanning exactly 0..100 on both axes, the whole page, is not used.
            return line.Left != 0 || line.Right != 100 || line.Top != 0 || line.Bottom != 100;
        }

        /// <summary>
        /// Any exception while reading the coordinates rejects the zone instead of failing the
        /// document.
        /// </summary>
        private static bool IsValidZoneGeometry(OcrLine line)
        {
            try
            {
                return double.IsFinite(line.Left) &&
                       double.IsFinite(line.Top) &&
                       double.IsFinite(line.Width) &&
                       double.IsFinite(line.Height) &&
                       line.Width > 0 &&
                       line.Height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For a single existing .pdf medium, writes the zone descriptions, then resets metadata
        /// and strips annotations and embedded files, then checks PDF/UA when asked. The catalog
        /// version is normalized before and after each step, since each step rewrites the file.
        /// Other documents are left unchanged.
        /// </summary>
        private static void ApplyPostExportPdfUpdates(WorkflowDocument doc, Settings.RedactionSettings settings, bool verifyPdfUa)
        {
            if (doc.Media.Count != 1)
            {
                return;
            }

            var fileName = doc.Media[0].FileName;
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName) || !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TryNormalizePdfCatalogVersion(fileName);
            WriteDescriptionValuesAndScrubMetadata(doc, settings);
            TryNormalizePdfCatalogVersion(fileName);
            UpdatePdfTitleAndRemoveAnnotationLayers(doc, fileName, settings);
            TryNormalizePdfCatalogVersion(fileName);
            if (verifyPdfUa)
            {
                VerifyPdfUa(fileName);
            }
        }

        /// <summary>
        /// Uses the zones of the first medium, each with its description, passed to the zone
        /// description writer together with the PDF path.
        /// </summary>
        private static void WriteDescriptionValuesAndScrubMetadata(WorkflowDocument doc, Settings.RedactionSettings settings)
        {
            var removalZones = CollectRemovalZonesWithDescriptions(doc, 0);
            var descriptionWriter = new FoxitZoneDescriptionWriter(settings);
            descriptionWriter.Write(doc.Media[0].FileName, removalZones);
        }

        /// <summary>
        /// Opens the PDF with Aspose, resets its metadata, clears annotations on every page,
        /// deletes embedded files and drops unused objects and streams, then saves to a temporary
        /// file in the same directory. That file replaces the original with lock retries, so the
        /// original stays untouched until the final move.
        /// </summary>
        internal static void UpdatePdfTitleAndRemoveAnnotationLayers(
            WorkflowDocument doc,
            string fileName,
            Settings.RedactionSettings settings)
        {
            TryNormalizePdfCatalogVersion(fileName);
            var directory = Path.GetDirectoryName(fileName) ?? ".";
            var temporaryFile = Path.Combine(directory, $".brateria_redaction_metadata_{Guid.NewGuid():N}.pdf");
            try
            {
                using (var pdfDocument = new Document(fileName))
                {
                    var documentTitle = GetDocumentTitle(doc);
                    var producer = settings.ProducerAlt?.Trim() ?? string.Empty;
                    ResetPdfMetadata(pdfDocument, documentTitle, producer);

                    foreach (var page in pdfDocument.Pages)
                    {
                        if (page.Annotations.Count > 0)
                        {
                            page.Annotations.Clear();
                        }
                    }

                    if (pdfDocument.EmbeddedFiles.Count > 0)
                    {
                        pdfDocument.EmbeddedFiles.Delete();
                    }

                    var options = new OptimizationOptions
                    {
                        RemoveUnusedObjects = true,
                        RemoveUnusedStreams = true
                    };
                    pdfDocument.OptimizeResources(options);
                    pdfDocument.Save(temporaryFile);
                }

                ReplaceFileWithRetry(temporaryFile, fileName);
            }
            finally
            {
                // After a successful move the temporary file is gone and the delete does nothing.
                TryDeleteFile(temporaryFile);
            }
        }

        /// <summary>
        /// Prefers the stored name, then the first medium's file name, then "&lt;unknown&gt;".
        /// </summary>
        private static string GetProgressDocumentName(WorkflowDocument doc)
        {
            if (!string.IsNullOrWhiteSpace(doc.StoredName))
            {
                return doc.StoredName;
            }

            var fileName = doc.Media.FirstOrDefault()?.FileName;
            return string.IsNullOrWhiteSpace(fileName) ? "<unknown>" : Path.GetFileName(fileName);
        }

        /// <summary>
        /// Moves the source over the destination, retrying only on errors that look like file
        /// locks; the sixth failure, or any other error, propagates.
        /// </summary>
        internal static void ReplaceFileWithRetry(string sourceFileName, string destinationFileName)
        {
            var attempt = 1;
            while (true)
            {
                try
                {
                    File.Move(sourceFileName, destinationFileName, overwrite: true);
                    return;
                }
                catch (Exception ex) when (attempt < PdfFileReplaceMaxAttempts && IsPotentialFileLockException(ex))
                {
                    // Example: attempt 1 waits 200 ms, attempt 2 waits 400 ms, and attempt 5 waits
                    // 3200 ms.
                    var delayMilliseconds = PdfFileReplaceInitialDelayMs * (1 << (attempt - 1));
                    Thread.Sleep(delayMilliseconds);
                    attempt++;
                }
            }
        }

        private static bool IsPotentialFileLockException(Exception exception)
        {
            // The low 16 bits of HResult carry the operating system error code checked below.
            var win32Error = exception.HResult & 0xFFFF;
            return exception is IOException && (win32Error == 32 || win32Error == 33)
                || exception is UnauthorizedAccessException && win32Error == 5;
        }

        /// <summary>
        /// Returns the source path when the file is not an existing PDF or its catalog version
        /// needs no change; otherwise writes a fixed copy next to it, such as
        /// scan_pdfversion_&lt;guid&gt;.pdf. Callers must pass both paths to
        /// DeleteTemporarySourceCopy.
        /// </summary>
        private static string CreateNormalizedPdfSourceCopy(string sourceFileName)
        {
            if (string.IsNullOrWhiteSpace(sourceFileName)
                || !File.Exists(sourceFileName)
                || !Path.GetExtension(sourceFileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return sourceFileName;
            }

            var bytes = File.ReadAllBytes(sourceFileName);
            if (!TryNormalizePdfCatalogVersion(bytes))
            {
                return sourceFileName;
            }

            var directory = Path.GetDirectoryName(sourceFileName) ?? ".";
            var tempFile = Path.Combine(
                directory,
                $"{Path.GetFileNameWithoutExtension(sourceFileName)}_pdfversion_{Guid.NewGuid():N}{Path.GetExtension(sourceFileName)}");
            File.WriteAllBytes(tempFile, bytes);
            return tempFile;
        }

        /// <summary>
        /// Deletes only when the paths differ, so the source itself is never removed.
        /// </summary>
        private static void DeleteTemporarySourceCopy(string sourceFileName, string normalizedSourceFileName)
        {
            if (string.Equals(sourceFileName, normalizedSourceFileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TryDeleteFile(normalizedSourceFileName);
        }

        /// <summary>
        /// Errors are swallowed, so cleanup cannot hide the real result.
        /// </summary>
        internal static void TryDeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites the file in place only when the bytes changed, and returns whether it wrote.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)
                || !File.Exists(fileName)
                || !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var bytes = File.ReadAllBytes(fileName);
            if (!TryNormalizePdfCatalogVersion(bytes))
            {
                return false;
            }

            File.WriteAllBytes(fileName, bytes);
            return true;
        }

        /// <summary>
        /// Replaces an invalid catalog /Version name with the header version. The value is
        /// overwritten in place so byte size and offsets stay stable; the catalog is located
        /// through the last trailer /Root reference.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(byte[] bytes)
        {
            var text = Encoding.Latin1.GetString(bytes);
            var rootMatches = Regex.Matches(text, @"/Root\s+(\d+)\s+(\d+)\s+R");
            if (rootMatches.Count == 0)
            {
                return false;
            }

            // The last /Root and the last object definition win, since incremental updates append
            // newer trailers and objects after older ones.
            var rootMatch = rootMatches[^1];
            var objectPattern = $@"\b{Regex.Escape(rootMatch.Groups[1].Value)}\s+{Regex.Escape(rootMatch.Groups[2].Value)}\s+obj\b";
            var objectMatches = Regex.Matches(text, objectPattern);
            if (objectMatches.Count == 0)
            {
                return false;
            }

            var objectMatch = objectMatches[^1];
            var objectEnd = text.IndexOf("endobj", objectMatch.Index, StringComparison.Ordinal);
            if (objectEnd < 0)
            {
                return false;
            }

            return TryNormalizePdfCatalogVersionValue(bytes, objectMatch.Index, objectEnd);
        }

        /// <summary>
        /// The first /Version followed by a name decides; a valid value or one too short to hold
        /// the replacement leaves the bytes unchanged.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersionValue(byte[] bytes, int startIndex, int endIndex)
        {
            var versionKey = Encoding.ASCII.GetBytes("/Version");
            var replacement = GetPdfHeaderVersionName(bytes);

            for (var index = startIndex; index <= endIndex - versionKey.Length; index++)
            {
                if (!BytesMatch(bytes, index, versionKey))
                {
                    continue;
                }

                var valueIndex = index + versionKey.Length;
                while (valueIndex < endIndex && IsPdfWhiteSpace(bytes[valueIndex]))
                {
                    valueIndex++;
                }

                if (valueIndex >= endIndex || bytes[valueIndex] != (byte)'/')
                {
                    continue;
                }

                var valueEnd = valueIndex + 1;
                while (valueEnd < endIndex && IsPdfNameCharacter(bytes[valueEnd]))
                {
                    valueEnd++;
                }

                var valueLength = valueEnd - valueIndex;
                if (IsValidPdfVersionName(bytes, valueIndex, valueLength))
                {
                    return false;
                }

                // Only overwrite when the replacement fits into the existing value.
                if (valueLength < replacement.Length)
                {
                    return false;
                }

                // Example: header %PDF-1.7 and value /1.7a give /1.7 followed by a space, keeping
                // the length at 5.
                Array.Copy(replacement, 0, bytes, valueIndex, replacement.Length);
                for (var erase = valueIndex + replacement.Length; erase < valueEnd; erase++)
                {
                    bytes[erase] = (byte)' ';
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the header version as a PDF name, looking for %PDF- in the first 1024 bytes and
        /// taking the text up to the next whitespace. Example: %PDF-1.7 gives /1.7.
        /// </summary>
        private static byte[] GetPdfHeaderVersionName(byte[] bytes)
        {
            var headerKey = Encoding.ASCII.GetBytes("%PDF-");
            // For files shorter than 5 bytes the limit is negative and the default below is used.
            var searchLimit = Math.Min(bytes.Length - headerKey.Length, 1024);
            for (var index = 0; index <= searchLimit; index++)
            {
                if (!BytesMatch(bytes, index, headerKey))
                {
                    continue;
                }

                var versionStart = index + headerKey.Length;
                var versionEnd = versionStart;
                while (versionEnd < bytes.Length && !IsPdfWhiteSpace(bytes[versionEnd]))
                {
                    versionEnd++;
                }

                var version = Encoding.ASCII.GetString(bytes, versionStart, versionEnd - versionStart);
                if (Regex.IsMatch(version, @"^\d+\.\d+$"))
                {
                    return Encoding.ASCII.GetBytes("/" + version);
                }
            }

            // No valid header gives /1.4.
            return Encoding.ASCII.GetBytes("/1.4");
        }

        /// <summary>
        /// Example: /1.4 and /2.0 are valid; /1 is too short and /1.7a fails the pattern.
        /// </summary>
        private static bool IsValidPdfVersionName(byte[] bytes, int startIndex, int length)
        {
            if (length < 4 || bytes[startIndex] != (byte)'/')
            {
                return false;
            }

            return Regex.IsMatch(
                Encoding.ASCII.GetString(bytes, startIndex + 1, length - 1),
                @"^\d+\.\d+$");
        }

        /// <summary>
        /// A range running past the array end counts as no match.
        /// </summary>
        private static bool BytesMatch(byte[] bytes, int startIndex, byte[] expected)
        {
            if (startIndex < 0 || startIndex + expected.Length > bytes.Length)
            {
                return false;
            }

            for (var index = 0; index < expected.Length; index++)
            {
                if (bytes[startIndex + index] != expected[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// NUL, tab, line feed, form feed, carriage return and space.
        /// </summary>
        private static bool IsPdfWhiteSpace(byte value)
            => value is 0 or 9 or 10 or 12 or 13 or 32;

        /// <summary>
        /// A name ends at whitespace or at any delimiter byte.
        /// </summary>
        private static bool IsPdfNameCharacter(byte value)
            => !IsPdfWhiteSpace(value)
               && value != (byte)'/'
               && value != (byte)'<'
               && value != (byte)'>'
               && value != (byte)'['
               && value != (byte)']'
               && value != (byte)'('
               && value != (byte)')'
               && value != (byte)'{'
               && value != (byte)'}'
               && value != (byte)'%';

        /// <summary>
        /// Keeps only the creation and modification dates, language, format and the PDF/A and
        /// PDF/UA identifiers, clears the Info dictionary and the XMP metadata, then writes those
        /// values back together with the title and producer when they are not blank. Everything
        /// else in Info and XMP is dropped.
        /// </summary>
        private static void ResetPdfMetadata(Document pdfDocument, string documentTitle, string producer)
        {
            // Values are read before the Clear calls below, since clearing discards them.
            var creationDate = TryGetPdfInfoDate(() => pdfDocument.Info.CreationDate);
            var modificationDate = TryGetPdfInfoDate(() => pdfDocument.Info.ModDate);
            var xmpCreationDate = pdfDocument.Metadata["xmp:CreateDate"];
            var xmpModificationDate = pdfDocument.Metadata["xmp:ModifyDate"];
            var metadataDate = pdfDocument.Metadata["xmp:MetadataDate"];
            var language = pdfDocument.Metadata["dc:language"];
            var format = pdfDocument.Metadata["dc:format"];
            var pdfaConformance = pdfDocument.Metadata["pdfaid:conformance"];
            var pdfUaPart = pdfDocument.Metadata["pdfuaid:part"];
            var pdfAPart = pdfDocument.Metadata["pdfaid:part"];

            pdfDocument.Info.Clear();
            if (creationDate.HasValue)
            {
                pdfDocument.Info.CreationDate = creationDate.Value;
            }

            if (modificationDate.HasValue)
            {
                pdfDocument.Info.ModDate = modificationDate.Value;
            }

            if (!string.IsNullOrWhiteSpace(documentTitle))
            {
                pdfDocument.Info.Title = documentTitle;
            }

            if (!string.IsNullOrWhiteSpace(producer))
            {
                pdfDocument.Info.Producer = producer;
                // The producer setting fills both Producer and Creator.
                pdfDocument.Info.Creator = producer;
            }

            pdfDocument.Metadata.Clear();
            if (!string.IsNullOrWhiteSpace(documentTitle))
            {
                SetDublinCoreTitle(pdfDocument, documentTitle);
            }

            if (!string.IsNullOrWhiteSpace(producer))
            {
                SetPdfProducer(pdfDocument, producer);
                SetPdfCreatorTool(pdfDocument, producer);
            }

            SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "language", language);
            SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "format", format);
            SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "CreateDate", xmpCreationDate);
            SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "ModifyDate", xmpModificationDate);
            SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "MetadataDate", metadataDate);
            SetMetadataValue(pdfDocument, "pdfaid", "http://www.aiim.org/pdfa/ns/id/", "conformance", pdfaConformance);
            SetMetadataValue(pdfDocument, "pdfaid", "http://www.aiim.org/pdfa/ns/id/", "part", pdfAPart);
            SetMetadataValue(pdfDocument, "pdfuaid", "http://www.aiim.org/pdfua/ns/id/", "part", pdfUaPart);
        }

        /// <summary>
        /// Returns null for the default DateTime or when reading throws, so a missing date is not
        /// written back.
        /// </summary>
        private static DateTime? TryGetPdfInfoDate(Func<DateTime> getDate)
        {
            try
            {
                var value = getDate();
                return value == default ? null : value;
            }
            catch
            {
                return null;
            }
        }

        private static void SetPdfProducer(Document pdfDocument, string producer)
        {
            SetMetadataValue(pdfDocument, "pdf", "http://ns.adobe.com/pdf/1.3/", "Producer", producer);
        }

        private static void SetPdfCreatorTool(Document pdfDocument, string creatorTool)
        {
            SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "CreatorTool", creatorTool);
        }

        private static void SetDublinCoreTitle(Document pdfDocument, string title)
        {
            SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "title", title);
        }

        /// <summary>
        /// Tries the key as is and, if that throws, registers the namespace and tries once more; a
        /// second failure propagates.
        /// </summary>
        private static void SetMetadataValue(Document pdfDocument, string prefix, string namespaceUri, string name, string value)
        {
            try
            {
                // Keep an existing Aspose/XMP namespace mapping instead of replacing it.
                pdfDocument.Metadata[$"{prefix}:{name}"] = (XmpValue)value;
            }
            catch (Exception)
            {
                // Register the namespace when the prefix is unknown and retry.
                pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
                pdfDocument.Metadata[$"{prefix}:{name}"] = (XmpValue)value;
            }
        }

        /// <summary>
        /// A null value means the key did not exist before and is not written.
        /// </summary>
        private static void SetMetadataValue(Document pdfDocument, string prefix, string namespaceUri, string name, XmpValue? value)
        {
            if (value == null)
            {
                return;
            }

            try
            {
                pdfDocument.Metadata[$"{prefix}:{name}"] = value;
            }
            catch (Exception)
            {
                pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
                pdfDocument.Metadata[$"{prefix}:{name}"] = value;
            }
        }

        /// <summary>
        /// Uses the user file name without any directory and without a .pdf extension. Example: "
        /// Report.PDF " gives "Report", and notes.docx stays notes.docx; a blank name gives an
        /// empty title.
        /// </summary>
        private static string GetDocumentTitle(WorkflowDocument doc)
        {
            if (string.IsNullOrWhiteSpace(doc.UserFileName))
            {
                return string.Empty;
            }

            var fileName = Path.GetFileName(doc.UserFileName.Trim());
            return Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(fileName)
                : fileName;
        }

        /// <summary>
        /// Marks the single medium as a regenerated, generated searchable PDF that is no longer the
        /// original tagged file; other documents are skipped.
        /// </summary>
        private static void MarkRedactionOutput(WorkflowDocument doc)
        {
            if (doc.Media.Count != 1)
            {
                return;
            }

            doc.Media[0].RecognitionExportType = RecognitionExportTypes.SearchablePdfApplied;
            doc.Media[0].IsPdfRegenerated = true;
            doc.Media[0].IsGenerated = true;
            doc.Media[0].IsOriginalPdfTagged = false;
            doc.Media[0].IsForceStandardTextExtraction = false;
        }

        /// <summary>
        /// Keeps every file that any medium of any export document still uses, comparing full paths
        /// case-insensitively; other listed files are deleted, errors are swallowed, and duplicates
        /// are harmless.
        /// </summary>
        private static void DeleteTemporarySources(IEnumerable<string> cleanupFiles, IDocumentProcess docProcess)
        {
            var keepFiles = docProcess.AllExportDocuments
                .SelectMany(p => p.Media)
                .Select(p => p.FileName)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            foreach (var file in cleanupFiles)
            {
                try
                {
                    if (File.Exists(file) && !keepFiles.Contains(Path.GetFullPath(file)))
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Skips null and non-COM objects and swallows release errors, so cleanup in finally blocks
        /// cannot mask the real exception.
        /// </summary>
        private static void ReleaseComObject(object? comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Width and height in PDF points.
        /// </summary>
        private sealed record PdfPageSize(double Width, double Height);
    }
}
