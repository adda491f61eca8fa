/*
 * Overlays removal zones on a PDF with the Foxit SDK and writes the result back over the input. It
 * loads the file, strips its metadata down to an allowlist, then for each page named by the zones'
 * OCR lines draws a flattened filled rectangle and, where the line has text, a Helvetica label on
 * top. Zone positions arrive as fractions of the displayed page; AdjustCoordinatesForRotation maps
 * them into unrotated page space and TryCreatePageRectangle clamps them before anything is drawn.
 * On tagged pages the label is also merged into the Alt entry of the marked content it sits
 * beside, matched along the line direction implied by the page rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CECommon;
using CECommon.Structures;
using CEActRedaction.Settings;

namespace Brateria.Enterprise.Activities.Redaction.Engines
{
    /// <summary>
    /// Holds only the settings, so each Write call opens, edits and saves one file with no
    /// per-document state kept between calls.
    /// </summary>
    internal sealed class FoxitZoneDescriptionWriter
    {
        /// <summary>
        /// Smallest accepted rectangle side in page units; TryCreatePageRectangle rejects anything
        /// thinner, and TransformTextObject uses it as the left inset for fonts below size 5.
        /// </summary>
        private const float MinimumRectSize = 0.1f;
        /// <summary>
        /// Document info keys blanked by ClearKnownStandardMetadata; CreatorTool is blanked first
        /// and refilled afterwards only when a producer override is configured.
        /// </summary>
        private static readonly string[] StandardMetadataKeysToClear =
            { "Title", "Author", "Subject", "Keywords", "Creator", "CreatorTool", "Description" };
        /// <summary>
        /// Allowlist for custom keys written as prefix:localName; the prefix lookup and the
        /// local-name match both ignore case, so XMP:createdate is kept just like xmp:CreateDate.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> CustomMetadataKeysToKeepByPrefix =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["dc"] = new(StringComparer.OrdinalIgnoreCase) { "language", "format" },
                ["xmp"] = new(StringComparer.OrdinalIgnoreCase) { "CreateDate", "ModifyDate", "MetadataDate" },
                ["pdfaid"] = new(StringComparer.OrdinalIgnoreCase) { "part", "conformance" },
                ["pdfuaid"] = new(StringComparer.OrdinalIgnoreCase) { "part" }
            };
        /// <summary>
        /// Allowlist for keys without a usable prefix, holding the union of the local names above,
        /// so a bare CreateDate is kept while foo:CreateDate, with an unknown prefix, is not.
        /// </summary>
        private static readonly HashSet<string> UnprefixedCustomMetadataKeysToKeep =
            new(StringComparer.OrdinalIgnoreCase) { "language", "format", "CreateDate", "ModifyDate", "MetadataDate", "part", "conformance" };
        private readonly RedactionSettings _settings;

        public FoxitZoneDescriptionWriter(RedactionSettings settings)
            => _settings = settings;

        /// <summary>
        /// Edits fileName in place; zones refer to its pages by index. The input is overwritten
        /// only after the whole pass, including the save, has succeeded.
        /// </summary>
        public void Write(string fileName, List<RemovalZone> zones)
        {
            // Only zones carrying an OCR line are placed; the rest are ignored, though metadata is
            // still scrubbed.
            var descriptions = zones.Where(p => p.Line != null).ToList();
            // Sibling output path, e.g. C:\in\a.pdf gives C:\in\a_desc.pdf; a bare file name
            // yields an empty directory, so the output lands in the current directory.
            var outputPath = Path.Combine(
                Path.GetDirectoryName(fileName) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(fileName) + "_desc.pdf");

            try
            {
                FoxitInitializer.InitializeEngine();

                using (var doc = new foxit.pdf.PDFDoc(fileName))
                {
                    // A failed load throws before anything is saved, and the finally block finds
                    // no output file to delete.
                    var error = doc.Load();

                    if (error != foxit.common.ErrorCode.e_ErrSuccess)
                        throw new Exception($"The PDFDoc [{fileName}] Error: {error}");

                    // Scrubbing happens even when no zone has a line, so every successfully loaded
                    // file is rewritten.
                    ScrubMetadata(doc);

                    if (descriptions.Any())
                    {
                        // Each page is opened once, in the order its index first appears among the
                        // zones.
                        foreach (var pageIndex in descriptions.Select(p => p.Line.PageIndex).Distinct())
                        {
                            using var page = doc.GetPage(pageIndex);
                            var width = page.GetWidth();
                            var height = page.GetHeight();
                            var box = page.GetBox(foxit.pdf.PDFPage.BoxType.e_CropBox);

                            // An all-zero crop box is treated as absent, and the media box
                            // supplies the page origin instead.
                            if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                                box = page.GetBox(foxit.pdf.PDFPage.BoxType.e_MediaBox);

                            // Parsing loads the page's content objects, which the flattening,
                            // tagged-text search and text insertion below all read.
                            page.StartParse((int)foxit.pdf.PDFPage.ParsingFlags.e_ParsePageNormal, null, false);

                            var pageDescriptions = new List<DescriptionZone>();

                            foreach (var desc in descriptions.Where(p => p.Line.PageIndex == pageIndex))
                            {
                                // Maps the fractional line to page coordinates; e.g. on an
                                // unrotated 600 by 800 page with a zero-origin box, Left 0.1, Top
                                // 0.2, Width 0.5 and Height 0.05 give left 60, right 360, bottom
                                // 600 and top 640.
                                AdjustCoordinatesForRotation(desc.Line, page.GetRotation(), width, height, box,
                                    out var left, out var bottom, out var right, out var top);

                                // The rectangle is in unrotated page space, where a 90 or 270
                                // page has its displayed sides swapped.
                                var rotated = page.GetRotation() is foxit.common.Rotation.e_Rotation90 or foxit.common.Rotation.e_Rotation270;
                                // Zones that clamp to nothing are dropped here and get neither a
                                // rectangle nor any text.
                                if (!TryCreatePageRectangle(left, bottom, right, top, rotated ? height : width, rotated ? width : height,
                                        box, out var rect))
                                    continue;

                                pageDescriptions.Add(new DescriptionZone { Zone = desc, Rect = rect });
                            }

                            // All rectangles are flattened before any text is added, so the labels
                            // are inserted after the fills and stay visible.
                            foreach (var desc in pageDescriptions)
                                SetRedactionRectangle(page, desc.Rect);

                            // Zones with blank text still got their rectangle above but receive no
                            // Alt text and no label.
                            var describedPageDescriptions = pageDescriptions.Where(p =>
                                !string.IsNullOrWhiteSpace(p.Zone.Line.Text)).ToList();
                            ApplyDescriptionsToTaggedText(page, describedPageDescriptions, width, height);

                            foreach (var desc in describedPageDescriptions)
                                SetTextObject(page, desc.Rect.left, desc.Rect.bottom,
                                    desc.Rect.right, desc.Rect.top, desc.Zone.Line.Text);
                        }

                        // Runs whenever any zone had a line, even if every rectangle was rejected.
                        EmbedAllFonts(doc);
                    }

                    // The result goes to the sibling path, not over the source that the open
                    // PDFDoc is reading; the copy back happens only after the document is
                    // disposed.
                    doc.SaveAs(outputPath,
                        (uint)(foxit.pdf.PDFDoc.SaveFlags.e_SaveFlagNoOriginal
                               | foxit.pdf.PDFDoc.SaveFlags.e_SaveFlagXRefStream
                               | foxit.pdf.PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
                }

                // Overwrites the input with the finished output.
                File.Copy(outputPath, fileName, true);
            }
            finally
            {
                // Removes the temporary output on success and on failure alike; a failure before
                // the copy leaves the input as it was.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
            }
        }

        /// <summary>
        /// Returns early on empty metadata, so such a file keeps its producer even when an override
        /// is set.
        /// </summary>
        private void ScrubMetadata(foxit.pdf.PDFDoc doc)
        {
            using var metadata = new foxit.pdf.Metadata(doc);
            if (metadata.IsEmpty())
                return;

            ClearKnownStandardMetadata(metadata);

            // The override is trimmed; a blank or missing value leaves Producer untouched and
            // CreatorTool cleared.
            var producer = _settings.ProducerAlt?.Trim();
            if (!string.IsNullOrWhiteSpace(producer))
            {
                SetMetadataValue(metadata, "Producer", producer!);
                SetMetadataValue(metadata, "CreatorTool", producer!);
            }

            RemoveCustomMetadataExceptAllowed(metadata);
        }

        private static void ClearKnownStandardMetadata(foxit.pdf.Metadata metadata)
        {
            foreach (var key in StandardMetadataKeysToClear)
                SetMetadataValue(metadata, key, string.Empty);
        }

        private static void RemoveCustomMetadataExceptAllowed(foxit.pdf.Metadata metadata)
        {
            // Keys are gathered in full before any removal, so the loop reads the list as it stood
            // before the metadata changed.
            var keys = metadata.GetCustomerKeys();
            var keysToRemove = new List<string>();

            for (uint i = 0; i < keys.GetSize(); i++)
            {
                var key = keys.GetAt(i);
                if (!ShouldKeepCustomMetadataKey(key))
                    keysToRemove.Add(key);
            }

            foreach (var key in keysToRemove)
                metadata.RemoveCustomerKey(key);
        }

        /// <summary>
        /// Examples: xmp:CreateDate is kept, xmp:Foo is removed, bare CreateDate is kept, and both
        /// :x and dc: fail the separator check and are looked up unprefixed, so they are removed;
        /// blank keys are removed.
        /// </summary>
        private static bool ShouldKeepCustomMetadataKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var normalized = key.Trim();
            var separatorIndex = normalized.IndexOf(':');
            if (separatorIndex > 0 && separatorIndex < normalized.Length - 1)
            {
                var prefix = normalized[..separatorIndex];
                var localName = normalized[(separatorIndex + 1)..];

                return CustomMetadataKeysToKeepByPrefix.TryGetValue(prefix, out var localNames)
                       && localNames.Contains(localName);
            }

            return UnprefixedCustomMetadataKeysToKeep.Contains(normalized);
        }

        /// <summary>
        /// Each key is written as a one-element value array, so clearing a key means writing a
        /// single empty string.
        /// </summary>
        private static void SetMetadataValue(foxit.pdf.Metadata metadata, string key, string value)
        {
            var values = new foxit.common.WStringArray();
            values.Add(value);
            metadata.SetValues(key, values);
        }

        /// <summary>
        /// Drives the progressive embed to completion; an SDK error whose message contains "not
        /// supported" is swallowed, but any other failure, including the error thrown below,
        /// propagates out of Write and leaves the input unchanged.
        /// </summary>
        private static void EmbedAllFonts(foxit.pdf.PDFDoc doc)
        {
            try
            {
                using var progressive = doc.StartEmbedAllFonts(null);

                while (true)
                {
                    // Checking the rate before Continue lets a job that is already complete end
                    // without a further step.
                    if (progressive.GetRateOfProgress() == 100)
                        return;

                    var state = progressive.Continue();

                    if (state == foxit.common.Progressive.State.e_Finished)
                        return;

                    if (state == foxit.common.Progressive.State.e_Error)
                        throw new Exception("An error occurred while embedding redaction description fonts.");
                }
            }
            catch (Exception ex) when (ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase))
            {
                // Font embedding is optional here.
            }
        }

        /// <summary>
        /// Draws the zone as a locked, printable square annotation, then flattens it into page
        /// content so it can no longer be edited or removed as an annotation.
        /// </summary>
        private void SetRedactionRectangle(foxit.pdf.PDFPage page, foxit.common.fxcrt.RectF rect)
        {
            using var annot = page.AddAnnot(foxit.pdf.annots.Annot.Type.e_Square, rect);
            using var square = new foxit.pdf.annots.Square(annot);
            
            square.SetFlags((int)(
                foxit.pdf.annots.Annot.Flag.e_FlagPrint
                | foxit.pdf.annots.Annot.Flag.e_FlagLocked
                | foxit.pdf.annots.Annot.Flag.e_FlagLockedContents
            ));

            square.SetFillColor((int)GetFoxitColor(_settings.FillColor));

            // With no border colour the border takes the fill colour and gets width 0, so the
            // square shows as a plain fill.
            square.SetBorderColor((int)GetFoxitColor(_settings.BorderColor == RedactionZoneColor.None
                ? _settings.FillColor
                : _settings.BorderColor));

            square.SetBorderInfo(new foxit.pdf.annots.BorderInfo
            {
                width = _settings.BorderColor == RedactionZoneColor.None ? 0 : 1f
            });

            // The appearance must be regenerated after the colour and border changes, because
            // flattening draws from that appearance.
            square.ResetAppearanceStream();
            page.FlattenAnnot(annot);
            MarkFlattenedRectangleAsArtifact(page, rect);
        }

        /// <summary>
        /// After flattening, the square appears either as a form XObject or as a path; the form is
        /// tried first, and whichever is found is tagged as an artifact so accessibility tools skip
        /// it.
        /// </summary>
        private static void MarkFlattenedRectangleAsArtifact(foxit.pdf.PDFPage page, foxit.common.fxcrt.RectF rect)
        {
            var graphicsObject = page.GetGraphicsObjectAtRectangle(rect,
                foxit.pdf.graphics.GraphicsObject.Type.e_FormXObject);

            var formXObject = graphicsObject?.GetFormXObject();

            if (formXObject != null)
            {
                MarkAsArtifact(formXObject);
                page.GenerateContent();
                return;
            }

            graphicsObject = page.GetGraphicsObjectAtRectangle(rect,
                foxit.pdf.graphics.GraphicsObject.Type.e_Path);

            if (graphicsObject != null)
            {
                MarkAsArtifact(graphicsObject);
                page.GenerateContent();
            }
        }

        /// <summary>
        /// Groups the zones by the MCID of the tagged text they sit on, then writes one combined
        /// string into the Alt property of every marked-content item carrying that MCID.
        /// </summary>
        private void ApplyDescriptionsToTaggedText(
            foxit.pdf.PDFPage page,
            List<DescriptionZone> zones,
            float pageWidth,
            float pageHeight)
        {
            if (!zones.Any())
                return;

            // Untagged pages have no MCID fragments and are left unchanged here.
            var fragments = GetTaggedTextFragments(page);
            if (!fragments.Any())
                return;

            var updates = new Dictionary<int, TaggedTextUpdate>();

            foreach (var zone in zones)
            {
                // A zone with no confident, unambiguous match adds nothing to the Alt text.
                var mcid = FindNearestMcid(fragments, zone.Rect, page.GetRotation(), pageWidth, pageHeight);
                if (mcid == null)
                    continue;

                if (!updates.TryGetValue(mcid.Value, out var update))
                {
                    update = new TaggedTextUpdate { Mcid = mcid.Value };
                    updates.Add(mcid.Value, update);
                }

                update.Zones.Add(zone);
            }

            foreach (var update in updates.Values)
            {
                // Fragments keep content-stream order, which fixes the order of the words in the
                // replacement text.
                var fragmentsForMcid = fragments.Where(p => p.Mcid == update.Mcid).ToList();
                var replacementText = BuildTaggedReplacementText(
                    fragmentsForMcid,
                    update.Zones,
                    page.GetRotation(),
                    _settings.RefusalGroundPrefix);
                if (string.IsNullOrWhiteSpace(replacementText))
                    continue;

                foreach (var markedContent in GetMarkedContentsByMcid(page, update.Mcid))
                {
                    try
                    {
                        var count = markedContent.GetItemCount();
                        for (var i = 0; i < count; i++)
                        {
                            var properties = markedContent.GetItemPropertyDict(i);
                            properties?.SetAtString("Alt", replacementText);
                        }
                    }
                    catch (Exception)
                    {
                        // Silently continue to the next item to avoid breaking the main flow
                    }
                }
            }

            // Writes the edited marked-content properties back into the page content stream.
            page.GenerateContent();
        }

        /// <summary>
        /// Collects every text object whose first marked-content item has an MCID of 0 or more and
        /// whose text is not blank; the list index is what FindInsertionIndex returns.
        /// </summary>
        private static List<TextObjectFragment> GetTaggedTextFragments(foxit.pdf.PDFPage page)
        {
            var fragments = new List<TextObjectFragment>();

            // A position of 0 or less ends the walk.
            for (var position = page.GetFirstGraphicsObjectPosition(foxit.pdf.graphics.GraphicsObject.Type.e_Text);
                 position > 0L;
                 position = page.GetNextGraphicsObjectPosition(position, foxit.pdf.graphics.GraphicsObject.Type.e_Text))
            {
                var textObject = page.GetGraphicsObject(position).GetTextObject();
                if (!TryGetMcid(textObject.GetMarkedContent(), out var mcid))
                    continue;

                var text = textObject.GetText();
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                fragments.Add(new TextObjectFragment(text, textObject.GetRect(), mcid));
            }

            return fragments;
        }

        /// <summary>
        /// Rescans the page's text objects lazily on each enumeration, so an MCID split across
        /// several text objects has every one of them updated.
        /// </summary>
        private static IEnumerable<foxit.pdf.graphics.MarkedContent> GetMarkedContentsByMcid(
            foxit.pdf.PDFPage page,
            int mcid)
        {
            for (var position = page.GetFirstGraphicsObjectPosition(foxit.pdf.graphics.GraphicsObject.Type.e_Text);
                 position > 0L;
                 position = page.GetNextGraphicsObjectPosition(position, foxit.pdf.graphics.GraphicsObject.Type.e_Text))
            {
                var textObject = page.GetGraphicsObject(position).GetTextObject();
                var markedContent = textObject.GetMarkedContent();
                if (TryGetMcid(markedContent, out var foundMcid) && foundMcid == mcid)
                    yield return markedContent;
            }
        }

        /// <summary>
        /// Only the first marked-content item is read; a missing item, a negative MCID or any SDK
        /// exception counts as untagged and leaves mcid at -1.
        /// </summary>
        private static bool TryGetMcid(foxit.pdf.graphics.MarkedContent? markedContent, out int mcid)
        {
            mcid = -1;
            if (markedContent == null)
                return false;

            try
            {
                var count = markedContent.GetItemCount();
                if (count == 0)
                    return false;

                mcid = markedContent.GetItemMCID(0);
                return mcid >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only same-line fragments are ranked, and their cross intervals overlap, so the cross gap
        /// is 0 and the ranking rests on the inline gap; the stable sort keeps content order on
        /// ties.
        /// </summary>
        private static int? FindNearestMcid(
            List<TextObjectFragment> fragments,
            foxit.common.fxcrt.RectF zone,
            foxit.common.Rotation rotation,
            float pageWidth,
            float pageHeight)
        {
            if (!fragments.Any())
                return null;

            // E.g. a 612 by 792 page allows at most 47.52 units between a zone and its text.
            var maxDistance = Math.Max(pageWidth, pageHeight) * 0.06;

            var ranked = fragments
                .Where(p => IsConfidentSameLine(p.Rect, zone, rotation))
                .Select(p => new { Fragment = p, Score = GetPlacementScore(p.Rect, zone, rotation) })
                .OrderBy(p => p.Score)
                .ToList();

            var best = ranked.FirstOrDefault();
            if (best == null || best.Score > maxDistance)
                return null;

            // A different MCID scoring within 3 of the best makes the match ambiguous; e.g. scores
            // 0 for MCID 4 and 2 for MCID 7 return null.
            var secondBest = ranked.FirstOrDefault(p => p.Fragment.Mcid != best.Fragment.Mcid);
            if (secondBest != null && secondBest.Score - best.Score < 3)
                return null;

            return best.Fragment.Mcid;
        }

        /// <summary>
        /// Weights the cross-axis gap eight times the inline gap; e.g. a gap of 2 across the line
        /// and 10 along it scores 26.
        /// </summary>
        private static double GetPlacementScore(
            foxit.common.fxcrt.RectF text,
            foxit.common.fxcrt.RectF zone,
            foxit.common.Rotation rotation)
        {
            GetAxes(text, rotation, out var textInlineStart, out var textInlineEnd, out var textCrossStart, out var textCrossEnd);
            GetAxes(zone, rotation, out var zoneInlineStart, out var zoneInlineEnd, out var zoneCrossStart, out var zoneCrossEnd);

            var crossGap = IntervalGap(textCrossStart, textCrossEnd, zoneCrossStart, zoneCrossEnd);
            var inlineGap = IntervalGap(textInlineStart, textInlineEnd, zoneInlineStart, zoneInlineEnd);

            return crossGap * 8 + inlineGap;
        }

        /// <summary>
        /// Interleaves description texts among the fragment texts by insertion index and joins the
        /// tokens with spacing rules; it returns empty when there are no fragments.
        /// </summary>
        private static string BuildTaggedReplacementText(
            List<TextObjectFragment> fragments,
            List<DescriptionZone> zones,
            foxit.common.Rotation rotation,
            string? refusalGroundPrefix)
        {
            if (!fragments.Any())
                return string.Empty;

            // Zones landing at the same index are merged, and texts that differ only in case are
            // kept once.
            var insertionsByIndex = zones
                .Where(p => !string.IsNullOrWhiteSpace(p.Zone.Line.Text))
                .Select(p => new
                {
                    Index = FindInsertionIndex(fragments, p.Rect, rotation),
                    Text = ApplyRefusalGroundPrefix(p.Zone.Line.Text.Trim(), refusalGroundPrefix)
                })
                .GroupBy(p => p.Index)
                .ToDictionary(
                    p => p.Key,
                    p => p.Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

            var builder = new System.Text.StringBuilder();
            // Insertions for index i go before fragment i, and those for index Count go after the
            // last fragment.
            for (var i = 0; i < fragments.Count; i++)
            {
                AppendInsertions(builder, insertionsByIndex, i);
                AppendToken(builder, fragments[i].Text);
            }

            AppendInsertions(builder, insertionsByIndex, fragments.Count);
            return builder.ToString().Trim();
        }

        /// <summary>
        /// E.g. prefix " Ground " and text "name" give "Ground name"; a blank prefix returns the
        /// text unchanged.
        /// </summary>
        private static string ApplyRefusalGroundPrefix(string text, string? refusalGroundPrefix)
        {
            if (string.IsNullOrWhiteSpace(refusalGroundPrefix))
                return text;

            return refusalGroundPrefix.Trim() + " " + text;
        }

        /// <summary>
        /// Returns the index of the first same-line fragment, in content order, whose inline centre
        /// is at or past the zone's centre; e.g. centres 10, 50 and 90 with the zone at 60 give
        /// index 2.
        /// </summary>
        private static int FindInsertionIndex(
            List<TextObjectFragment> fragments,
            foxit.common.fxcrt.RectF zone,
            foxit.common.Rotation rotation)
        {
            var zoneCenter = GetInlineCenter(zone, rotation);
            var sameLine = fragments
                .Select((p, i) => new { Fragment = p, Index = i })
                .Where(p => IsConfidentSameLine(p.Fragment.Rect, zone, rotation))
                .ToList();

            if (sameLine.Any())
            {
                // Past every same-line fragment the insert goes right after the last of them, and
                // with none on the line it goes at the very end.
                return sameLine
                    .FirstOrDefault(p => GetInlineCenter(p.Fragment.Rect, rotation) >= zoneCenter)?.Index
                    ?? sameLine.Last().Index + 1;
            }

            return fragments.Count;
        }

        /// <summary>
        /// A zone counts as on a fragment's line when its cross extent is at most six times the
        /// text's and the overlap covers at least 45% of the shorter extent; e.g. text 700 to 712
        /// and zone 708 to 730 overlap by 4 of 12, which fails.
        /// </summary>
        private static bool IsConfidentSameLine(
            foxit.common.fxcrt.RectF text,
            foxit.common.fxcrt.RectF zone,
            foxit.common.Rotation rotation)
        {
            GetAxes(text, rotation,
                out _, out _, out var textCrossStart, out var textCrossEnd, out _);
            GetAxes(zone, rotation,
                out _, out _, out var zoneCrossStart, out var zoneCrossEnd, out _);

            var textCrossLength = Math.Abs(textCrossEnd - textCrossStart);
            var zoneCrossLength = Math.Abs(zoneCrossEnd - zoneCrossStart);
            if (textCrossLength <= 0 || zoneCrossLength <= 0 || zoneCrossLength > textCrossLength * 6)
                return false;

            var crossOverlap = IntervalOverlap(textCrossStart, textCrossEnd, zoneCrossStart, zoneCrossEnd);
            if (crossOverlap <= 0)
                return false;

            return crossOverlap / Math.Min(textCrossLength, zoneCrossLength) >= 0.45;
        }

        private static void AppendInsertions(
            System.Text.StringBuilder builder,
            Dictionary<int, List<string>> insertionsByIndex,
            int index)
        {
            if (!insertionsByIndex.TryGetValue(index, out var insertions))
                return;

            foreach (var insertion in insertions)
                AppendToken(builder, insertion);
        }

        private static void AppendToken(System.Text.StringBuilder builder, string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return;

            token = token.Trim();
            // A space goes in only between two tokens that neither close nor open punctuation;
            // e.g. "(" then "a" and "word" then "," are joined directly, while "a" then "b" give
            // "a b".
            if (builder.Length > 0 && ShouldInsertSpace(builder[^1], token[0]))
                builder.Append(' ');

            builder.Append(token);
        }

        private static bool ShouldInsertSpace(char previous, char current)
        {
            if (char.IsWhiteSpace(previous) || char.IsWhiteSpace(current))
                return false;
            if (current is ')' or ',' or '.' or ':' or ';' or ']' or '}' or '%' or '°')
                return false;
            if (previous is '(' or '[' or '{' or '/' or '\\')
                return false;

            return true;
        }

        private static double GetInlineCenter(foxit.common.fxcrt.RectF rect, foxit.common.Rotation rotation)
        {
            GetAxes(rect, rotation, out var inlineStart, out var inlineEnd, out _, out _);
            return (inlineStart + inlineEnd) / 2;
        }

        private static void GetAxes(
            foxit.common.fxcrt.RectF rect,
            foxit.common.Rotation rotation,
            out double inlineStart,
            out double inlineEnd,
            out double crossStart,
            out double crossEnd)
        {
            GetAxes(rect, rotation, out inlineStart, out inlineEnd, out crossStart, out crossEnd, out _);
        }

        /// <summary>
        /// On 90 and 270 pages a line runs along y, so inline is bottom to top and cross is left to
        /// right; otherwise inline is x. blockOrder is the cross start when rotated and the negated
        /// top otherwise, so ascending order puts the upper line first on unrotated pages.
        /// </summary>
        private static void GetAxes(
            foxit.common.fxcrt.RectF rect,
            foxit.common.Rotation rotation,
            out double inlineStart,
            out double inlineEnd,
            out double crossStart,
            out double crossEnd,
            out double blockOrder)
        {
            switch (rotation)
            {
                case foxit.common.Rotation.e_Rotation90:
                case foxit.common.Rotation.e_Rotation270:
                    inlineStart = Math.Min(rect.bottom, rect.top);
                    inlineEnd = Math.Max(rect.bottom, rect.top);
                    crossStart = Math.Min(rect.left, rect.right);
                    crossEnd = Math.Max(rect.left, rect.right);
                    blockOrder = crossStart;
                    break;
                default:
                    inlineStart = Math.Min(rect.left, rect.right);
                    inlineEnd = Math.Max(rect.left, rect.right);
                    crossStart = Math.Min(rect.bottom, rect.top);
                    crossEnd = Math.Max(rect.bottom, rect.top);
                    blockOrder = -crossEnd;
                    break;
            }
        }

        /// <summary>
        /// Distance between two intervals, 0 when they touch or overlap; e.g. 0 to 10 and 15 to 20
        /// give 5.
        /// </summary>
        private static double IntervalGap(double firstStart, double firstEnd, double secondStart, double secondEnd)
        {
            if (firstEnd < secondStart)
                return secondStart - firstEnd;
            if (secondEnd < firstStart)
                return firstStart - secondEnd;

            return 0;
        }

        /// <summary>
        /// Overlap length, never negative; e.g. 0 to 10 and 5 to 20 give 5, and disjoint intervals
        /// give 0.
        /// </summary>
        private static double IntervalOverlap(
            double firstStart,
            double firstEnd,
            double secondStart,
            double secondEnd)
            => Math.Max(0, Math.Min(firstEnd, secondEnd) - Math.Max(firstStart, secondStart));

        /// <summary>
        /// Adds the label as a Helvetica text object sized to fit the zone, then positions it,
        /// marks it as an artifact and regenerates the page content.
        /// </summary>
        private void SetTextObject(foxit.pdf.PDFPage page, float left, float bottom, float right, float top, string text)
        {
            // The insert position is read before the new object exists, so the label is placed
            // relative to content that already holds the flattened rectangles.
            var position = page.GetLastGraphicsObjectPosition(foxit.pdf.graphics.GraphicsObject.Type.e_All);

            using var textObject = foxit.pdf.graphics.TextObject.Create();

            textObject.SetFillColor(GetFoxitColor(_settings.TextColor));

            using var textState = new foxit.pdf.graphics.TextState();

            // Margins of 3 across and 2 down; on 90 and 270 pages the displayed width runs along
            // y, so the two extents swap.
            var rectWidth = Math.Abs(right - left) - 3;
            var rectHeight = Math.Abs(top - bottom) - 2;

            var rotation = page.GetRotation();

            switch (rotation)
            {
                case foxit.common.Rotation.e_Rotation90:
                case foxit.common.Rotation.e_Rotation270:
                    rectWidth = Math.Abs(top - bottom) - 3;
                    rectHeight = Math.Abs(right - left) - 2;
                    break;

                case foxit.common.Rotation.e_Rotation0:
                case foxit.common.Rotation.e_Rotation180:
                case foxit.common.Rotation.e_RotationUnknown:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Shrinks from 6 by whole points until the text fits, stopping at 1 even if it still
            // overflows. Width gets slack of 6 minus the size, so at size 4 the text may be 2
            // units wider than the box. fontHeightSix records the text height at size 6 for later
            // placement.
            var size = 6f;
            var fontHeightSix = 0f;
            var fontHeight = 0f;

            while (true)
            {
                using var font = new foxit.common.Font(foxit.common.Font.StandardID.e_StdIDHelvetica);

                textState.font_size = size;
                textState.font = font;
                textState.textmode = foxit.pdf.graphics.TextState.Mode.e_ModeFill;
                textObject.SetTextState(page, textState, false, 400);
                textObject.SetText(text);

                var rect = textObject.GetRect();
                fontHeight = rect.top - rect.bottom;
                var fontWidth = rect.right - rect.left;

                if (size == 6f)
                    fontHeightSix = fontHeight;

                if ((fontHeight <= rectHeight && fontWidth <= rectWidth + Math.Max(0, 6f - size)) || size <= 1f)
                    break;

                size--;
            }

            // The object is inserted before it is transformed; until then its origin is still at
            // the page origin.
            page.InsertGraphicsObject(position, textObject);
            TransformTextObject(page, textObject, left, bottom, right, top, size, fontHeight, fontHeightSix);
            MarkAsArtifact(textObject);
            page.GenerateContent();
        }

        /// <summary>
        /// Moves and rotates the label so that it reads upright on the displayed page, normally
        /// starting 1 unit in from the zone's displayed top-left corner.
        /// </summary>
        private static void TransformTextObject(
            foxit.pdf.PDFPage page,
            foxit.pdf.graphics.TextObject textObject,
            float left,
            float bottom,
            float right,
            float top,
            float fontSize,
            float fontHeight,
            float fontHeightSix)
        {
            var pageHeight = page.GetHeight();
            var rotation = page.GetRotation();

            switch (rotation)
            {
                case foxit.common.Rotation.e_Rotation0:
                {
                    // Fonts below size 5 get the smaller MinimumRectSize inset so that their width
                    // allowance still fits.
                    var moveX = fontSize < 5 ? left + MinimumRectSize : left + 1;
                    var moveY = top - fontHeight - 1;
                    var rectHeight = top - bottom;

                    // A zone reaching into the top 5% of the page and taller than five size-6
                    // lines gets its label at the bottom instead; e.g. on a 792-high page, top 780
                    // and a 100-unit height with a size-6 height of 6 move the label to bottom +
                    // 1.
                    if (top > pageHeight * 0.95 && rectHeight > fontHeightSix * 5)
                        moveY = bottom + 1;

                    textObject.Transform(new foxit.common.fxcrt.Matrix2D(1, 0, 0, 1, moveX, moveY), false);
                    break;
                }
                case foxit.common.Rotation.e_Rotation90:
                {
                    // The matrix turns the text a quarter turn; the x edge is compared against 5%
                    // of the page height to decide whether the label moves to the right edge.
                    var moveX = left + fontHeight + 1;
                    var moveY = top - Math.Abs(top - bottom) + 1;
                    var rectWidth = right - left;

                    if (left < pageHeight * 0.05f && rectWidth > fontHeightSix * 5)
                        moveX = Math.Max(right - 1, 0);

                    textObject.Transform(new foxit.common.fxcrt.Matrix2D(0, 1, -1, 0, moveX, moveY), false);
                    break;
                }
                case foxit.common.Rotation.e_Rotation180:
                {
                    var moveX = right - 1;
                    var moveY = bottom + fontHeight + 1;
                    var rectHeight = top - bottom;

                    if (bottom < pageHeight * 0.05 && rectHeight > fontHeightSix * 5)
                        moveY = top - 1;

                    textObject.Transform(new foxit.common.fxcrt.Matrix2D(-1, 0, 0, -1, moveX, moveY), false);
                    break;
                }
                case foxit.common.Rotation.e_Rotation270:
                {
                    var moveX = right - 1 - fontHeight;
                    var moveY = top - 1;
                    var rectWidth = right - left;

                    if (right > pageHeight * 0.95f && rectWidth > fontHeightSix * 5)
                        moveX = Math.Max(left + 1, 0);

                    textObject.Transform(new foxit.common.fxcrt.Matrix2D(0, -1, 1, 0, moveX, moveY), false);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Adds an Artifact item to an object's marked content; an object without marked content is
        /// left as it is.
        /// </summary>
        private static void MarkAsArtifact(foxit.pdf.graphics.GraphicsObject graphicsObject)
        {
            var markedContent = graphicsObject.GetMarkedContent();
            if (markedContent == null)
                return;

            markedContent.AddItem("Artifact", foxit.pdf.objects.PDFDictionary.Create());
        }

        /// <summary>
        /// Converts fractional Left, Top, Width and Height into page units for each rotation; the
        /// results are relative to the box origin until the final offset is added.
        /// </summary>
        private static void AdjustCoordinatesForRotation(
            OcrLine zone, foxit.common.Rotation rotation,
            double pageWidth, double pageHeight, foxit.common.fxcrt.RectF box,
            out double left, out double bottom, out double right, out double top)
        {
            left = 0;
            bottom = 0;
            right = 0;
            top = 0;

            // An unknown rotation leaves all four values at 0, so after the offset the rectangle
            // has no size and TryCreatePageRectangle rejects it.
            switch (rotation)
            {
                case foxit.common.Rotation.e_Rotation0:
                    left = pageWidth * zone.Left;
                    bottom = pageHeight * (1 - zone.Top - zone.Height);
                    right = pageWidth * (zone.Left + zone.Width);
                    top = pageHeight * (1 - zone.Top);
                    break;
                case foxit.common.Rotation.e_Rotation90:
                    left = pageHeight * zone.Top;
                    bottom = pageWidth * zone.Left;
                    right = pageHeight * (zone.Top + zone.Height);
                    top = pageWidth * (zone.Left + zone.Width);
                    break;
                case foxit.common.Rotation.e_Rotation180:
                    left = pageWidth * (1 - zone.Left - zone.Width);
                    bottom = pageHeight * zone.Top;
                    right = pageWidth * (1 - zone.Left);
                    top = pageHeight * (zone.Top + zone.Height);
                    break;
                case foxit.common.Rotation.e_Rotation270:
                    left = pageHeight * (1 - zone.Top - zone.Height);
                    bottom = pageWidth * (1 - zone.Left - zone.Width);
                    right = pageHeight * (1 - zone.Top);
                    top = pageWidth * (1 - zone.Left);
                    break;
            }

            left += box.left;
            bottom += box.bottom;
            right += box.left;
            top += box.bottom;
        }

        /// <summary>
        /// Rejects non-finite coordinates and non-positive page sizes, orders the corners and
        /// clamps them to the page from the box origin, then rejects anything thinner than
        /// MinimumRectSize, such as a zone lying wholly off the page.
        /// </summary>
        private static bool TryCreatePageRectangle(
            double left,
            double bottom,
            double right,
            double top,
            float pageWidth,
            float pageHeight,
            foxit.common.fxcrt.RectF box,
            out foxit.common.fxcrt.RectF rect)
        {
            rect = null;

            if (!double.IsFinite(left)
                || !double.IsFinite(bottom)
                || !double.IsFinite(right)
                || !double.IsFinite(top)
                || pageWidth <= 0
                || pageHeight <= 0)
                return false;

            var normalizedLeft = Math.Min(left, right);
            var normalizedRight = Math.Max(left, right);
            var normalizedBottom = Math.Min(bottom, top);
            var normalizedTop = Math.Max(bottom, top);

            // E.g. with the box at x = 0 and a width of 600, a span from -20 to 5 becomes 0 to 5,
            // which is kept because it is still at least MinimumRectSize wide.
            normalizedLeft = Math.Clamp(normalizedLeft, box.left, box.left + pageWidth);
            normalizedRight = Math.Clamp(normalizedRight, box.left, box.left + pageWidth);
            normalizedBottom = Math.Clamp(normalizedBottom, box.bottom, box.bottom + pageHeight);
            normalizedTop = Math.Clamp(normalizedTop, box.bottom, box.bottom + pageHeight);

            if (normalizedRight - normalizedLeft < MinimumRectSize
                || normalizedTop - normalizedBottom < MinimumRectSize)
                return false;

            rect = new foxit.common.fxcrt.RectF(
                (float)normalizedLeft,
                (float)normalizedBottom,
                (float)normalizedRight,
                (float)normalizedTop);

            return true;
        }

        /// <summary>
        /// Colours are ARGB with alpha in the high byte, so None is fully transparent; an unlisted
        /// enum value throws.
        /// </summary>
        private static uint GetFoxitColor(RedactionZoneColor color)
            => color switch
            {
                RedactionZoneColor.Black => 0xFF000000,
                RedactionZoneColor.Blue => 0xFF0000FF,
                RedactionZoneColor.Green => 0xFF00FF00,
                RedactionZoneColor.Grey => 0xFFBFBFBF,
                RedactionZoneColor.Orange => 0xFFFFA500,
                RedactionZoneColor.Red => 0xFFFF0000,
                RedactionZoneColor.White => 0xFFFFFFFF,
                RedactionZoneColor.Yellow => 0xFFFFFF00,
                RedactionZoneColor.DarkGrey => 0xFFA5A5A6,
                RedactionZoneColor.None => 0x00000000,
                _ => throw new Exception("Unhandled redaction color: " + color)
            };
    }
}
