/*
 * Holds a redaction profile: thread and resource limits, split/merge fallback thresholds, OCR
 * languages, image and export options with large-picture variants, zone colors, and the id of a
 * linked OCR settings profile. SaveToXml writes each option as a child element, with enums as
 * integers. LoadFromXml reads them back, keeping current values for missing elements and clamping
 * counts, resolutions and JPEG quality. The internal Abbyy* properties map option enums to
 * FREngine enums. The linked OCR profile comes from the static GetOcrSettingsProfile event or a
 * StoredProfiles scan, and is inspected only by type name and reflected property names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CEActRedaction.Engines;

namespace CEActRedaction.Settings
{
    /// <summary>
    /// Settings from a profile.
    /// </summary>
    [Serializable]
    public class RedactionSettings: SettingsProfile
    {
        /// <summary>
        /// Compared ordinally with the runtime type's full name, so a subclass or a renamed or
        /// moved OCR settings class does not count as an OCR settings profile.
        /// </summary>
        private const string OcrSettingsTypeName = "CEActRecognition.Settings.OcrSettings";
        /// <summary>
        /// Written directly by LinkStoredProfiles and ReplaceProfileId, bypassing the property
        /// setter.
        /// </summary>
        private Guid _ocrSettingsProfileId;

        /// <summary>
        /// Event added to allow the redaction profile to access the stored ocr profiles without having to link it to the actrecognition project.
        /// </summary>
        public static event Func<Guid, SettingsProfile> GetOcrSettingsProfile;

        /// <summary>
        /// Create a new instance.
        /// </summary>
        public RedactionSettings()
        {
            // These defaults double as fallbacks for elements missing from XML, because
            // LoadFromXml passes each current property value as the default. MaxCpuUsage,
            // MaxMemUsage and EnhancedCompression are not set here and keep 0 and false.
            ThreadCount = 0;
            // LoadFromXml resets these two to true whatever the XML holds, and SaveToXml writes
            // true for both regardless of the property values.
            ApplyPdfUaTagging = true;
            AllowSplitMergeFallback = true;
            // Both thresholds start at 0, the lowest value LoadFromXml allows for them.
            FallbackTriggerPageLimit = 0;
            FallBackTriggerFileSize = 0;
            AbbyyProfile = RedactionAbbyyProfile.Default;
            // Each instance gets its own one-element list; LoadLanguages returns this same single
            // language when a saved list parses to nothing.
            Languages = [RedactionOcrLanguage.nld];
            ColorMode = RedactionImageColorMode.Color;
            MrcMode = RedactionMrcMode.Auto;
            Scenario = RedactionExportScenario.Balanced;
            ScenarioLargeImage = RedactionExportScenario.Balanced;
            ColorPictureFormat = RedactionColorPictureFormat.Auto;
            ColorPictureFormatLargeImage = RedactionColorPictureFormat.Auto;
            BwPictureFormat = RedactionBwPictureFormat.Auto;
            BwPictureFormatLargeImage = RedactionBwPictureFormat.Auto;
            // LoadFromXml raises any loaded resolution below 10 to 10.
            Resolution = 200;
            ResolutionLargeImage = 200;
            // Inside the 1 to 100 range that LoadFromXml clamps to.
            JpegQuality = 45;
            JpegQualityLargeImage = 45;
            FillColor = RedactionZoneColor.Grey;
            BorderColor = RedactionZoneColor.Grey;
            TextColor = RedactionZoneColor.Black;
            // Empty rather than null, so SaveToXml writes empty elements and the loaders get a
            // non-null default.
            RefusalGroundPrefix = string.Empty;
            ProducerAlt = string.Empty;
        }

        /// <summary>
        /// Number of threads to use. 0 means no limit.
        /// </summary>
        public int ThreadCount
        {
            get;
            set;
        }

        /// <summary>
        /// Limit CPU usage to a percentage. 0 means no limit.
        /// </summary>
        public int MaxCpuUsage
        {
            get;
            set;
        }

        /// <summary>
        /// Limit memory usage to a percentage. 0 means no limit.
        /// </summary>
        public int MaxMemUsage
        {
            get;
            set;
        }

        /// <summary>
        /// Obsolete option kept only so older settings can still be loaded and ignored.
        /// </summary>
        public bool EnhancedCompression
        {
            // Not written by SaveToXml; LoadFromXml sets it to false on every load.
            get;
            set;
        }

        /// <summary>
        /// Obsolete option. PDF/UA tagging is always enabled.
        /// </summary>
        public bool ApplyPdfUaTagging
        {
            get;
            set;
        }

        /// <summary>
        /// Whether a PDF redaction may split the source PDF locally and merge the separately redacted parts.
        /// </summary>
        public bool AllowSplitMergeFallback
        {
            get;
            set;
        }

        /// <summary>
        /// Minimum number of source pages before split/merge fallback is available.
        /// </summary>
        public int FallbackTriggerPageLimit
        {
            // Loaded negative values become 0, and an older profile with only
            // ForceSplitMergeFallback set to true loads as 1.
            get;
            set;
        }

        /// <summary>
        /// Minimum source file size before split/merge fallback is available.
        /// </summary>
        public int FallBackTriggerFileSize
        {
            get;
            set;
        }

        /// <summary>
        /// ABBYY redaction profile.
        /// </summary>
        public RedactionAbbyyProfile AbbyyProfile
        {
            get;
            set;
        }

        /// <summary>
        /// OCR languages.
        /// </summary>
        public List<RedactionOcrLanguage> Languages
        {
            // SaveToXml calls Select on this list, so it must be non-null when the profile is
            // saved; Validate reports a null or empty list as fatal.
            get;
            set;
        }

        /// <summary>
        /// Image color mode.
        /// </summary>
        public RedactionImageColorMode ColorMode
        {
            get;
            set;
        }

        /// <summary>
        /// MRC mode.
        /// </summary>
        public RedactionMrcMode MrcMode
        {
            get;
            set;
        }

        /// <summary>
        /// PDF export scenario.
        /// </summary>
        public RedactionExportScenario Scenario
        {
            get;
            set;
        }

        /// <summary>
        /// PDF export scenario used for large pictures.
        /// </summary>
        public RedactionExportScenario ScenarioLargeImage
        {
            get;
            set;
        }

        /// <summary>
        /// Color picture format.
        /// </summary>
        public RedactionColorPictureFormat ColorPictureFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Color picture format used for large pictures.
        /// </summary>
        public RedactionColorPictureFormat ColorPictureFormatLargeImage
        {
            get;
            set;
        }

        /// <summary>
        /// Black and white picture format.
        /// </summary>
        public RedactionBwPictureFormat BwPictureFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Black and white picture format used for large pictures.
        /// </summary>
        public RedactionBwPictureFormat BwPictureFormatLargeImage
        {
            get;
            set;
        }

        /// <summary>
        /// Image resolution in DPI.
        /// </summary>
        public int Resolution
        {
            get;
            set;
        }

        /// <summary>
        /// Image resolution in DPI used for large pictures.
        /// </summary>
        public int ResolutionLargeImage
        {
            get;
            set;
        }

        /// <summary>
        /// JPEG quality for color pictures, expressed as percent.
        /// </summary>
        public int JpegQuality
        {
            get;
            set;
        }

        /// <summary>
        /// JPEG quality for color pictures used for large pictures, expressed as percent.
        /// </summary>
        public int JpegQualityLargeImage
        {
            get;
            set;
        }

        /// <summary>
        /// Default redaction fill color as ABBYY/PDF XML zone color.
        /// </summary>
        public RedactionZoneColor FillColor
        {
            get;
            set;
        }

        /// <summary>
        /// Default redaction border color as ABBYY/PDF XML zone color.
        /// </summary>
        public RedactionZoneColor BorderColor
        {
            get;
            set;
        }

        /// <summary>
        /// Default redaction ground-text color as ABBYY/PDF XML zone color.
        /// </summary>
        public RedactionZoneColor TextColor
        {
            get;
            set;
        }

        /// <summary>
        /// Optional refusal ground prefix.
        /// </summary>
        public string RefusalGroundPrefix
        {
            get;
            set;
        }

        /// <summary>
        /// Optional job-specific PDF producer value.
        /// </summary>
        public string ProducerAlt
        {
            get;
            set;
        }

        /// <summary>
        /// Profile id of the stored OCR settings profile.
        /// </summary>
        public Guid OcrSettingsProfileId
        {
            get { return _ocrSettingsProfileId; }
            set { _ocrSettingsProfileId = value; }
        }

        /// <summary>
        /// Stored OCR settings profile selected by <see cref="OcrSettingsProfileId"/>, or null.
        /// </summary>
        public SettingsProfile OcrSettingsProfile
        {
            get
            {
                // With a handler, the lookup goes by _ocrSettingsProfileId and its result is used
                // even when null; with several handlers, only the last handler's result is
                // returned. Without a handler the id is not consulted: the first stored profile of
                // the OCR settings type is returned, or null.
                if (GetOcrSettingsProfile != null)
                    return GetOcrSettingsProfile(_ocrSettingsProfileId);

                return StoredProfiles
                    .OfType<SettingsProfile>()
                    .FirstOrDefault(IsOcrSettingsProfile);
            }
        }

        internal string AbbyyProfileName
        {
            get
            {
                // Default maps to the TextExtraction_Accuracy name, so Default and
                // TextExtraction_Accuracy yield the same string; any other value uses its own
                // member name.
                return AbbyyProfile == RedactionAbbyyProfile.Default
                    ? RedactionAbbyyProfile.TextExtraction_Accuracy.ToString()
                    : AbbyyProfile.ToString();
            }
        }

        internal FREngine.PictureColorityModeEnum AbbyyColorMode
        {
            get
            {
                // LoadFromXml casts saved integers to this enum without checking them, so an
                // undefined number read from XML reaches the default branch and throws here rather
                // than at load.
                switch (ColorMode)
                {
                    case RedactionImageColorMode.Color:
                        return FREngine.PictureColorityModeEnum.PCM_Color;
                    case RedactionImageColorMode.GrayScale:
                        return FREngine.PictureColorityModeEnum.PCM_GrayScale;
                    case RedactionImageColorMode.Mono:
                        return FREngine.PictureColorityModeEnum.PCM_BlackWhite;
                    default:
                        throw new Exception("Unhandled redaction color mode: " + ColorMode.ToString());
                }
            }
        }

        internal FREngine.PDFMRCModeEnum AbbyyMrcMode
        {
            get
            {
                // Three members map one to one, as in AbbyyColorMode; any other value throws.
                switch (MrcMode)
                {
                    case RedactionMrcMode.Always:
                        return FREngine.PDFMRCModeEnum.PMM_Always;
                    case RedactionMrcMode.Auto:
                        return FREngine.PDFMRCModeEnum.PMM_Auto;
                    case RedactionMrcMode.Disabled:
                        return FREngine.PDFMRCModeEnum.PMM_Disabled;
                    default:
                        throw new Exception("Unhandled redaction MRC mode: " + MrcMode.ToString());
                }
            }
        }

        internal FREngine.PDFExportScenarioEnum AbbyyScenario
        {
            // The normal and large-image variants share one converter, so both accept the same
            // four scenarios.
            get { return ToAbbyyScenario(Scenario); }
        }

        internal FREngine.PDFExportScenarioEnum AbbyyScenarioLargeImage
        {
            get { return ToAbbyyScenario(ScenarioLargeImage); }
        }

        internal FREngine.ColorPictureFormatsEnum AbbyyColorPictureFormat
        {
            get { return ToAbbyyColorPictureFormat(ColorPictureFormat); }
        }

        internal FREngine.ColorPictureFormatsEnum AbbyyColorPictureFormatLargeImage
        {
            get { return ToAbbyyColorPictureFormat(ColorPictureFormatLargeImage); }
        }

        internal FREngine.BwPictureFormatsEnum AbbyyBwPictureFormat
        {
            get { return ToAbbyyBwPictureFormat(BwPictureFormat); }
        }

        internal FREngine.BwPictureFormatsEnum AbbyyBwPictureFormatLargeImage
        {
            get { return ToAbbyyBwPictureFormat(BwPictureFormatLargeImage); }
        }

        /// <summary>
        /// Export settings to XML needed to create an engine later on.
        /// </summary>
        /// <param name="xml">Xml document to add root node to.</param>
        /// <returns>The root xml node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name; SaveBaseToXml fills it and
            // returns the element that the options below are appended to.
            XmlElement xn = xml.CreateElement(GetType().FullName);
            xn = SaveBaseToXml(xml, xn);

            Append(xml, xn, "ThreadCount", ThreadCount);
            Append(xml, xn, "MaxCpuUsage", MaxCpuUsage);
            Append(xml, xn, "MaxMemUsage", MaxMemUsage);
            // Literal true regardless of the properties, matching the values LoadFromXml forces.
            Append(xml, xn, "ApplyPdfUaTagging", true);
            Append(xml, xn, "AllowSplitMergeFallback", true);
            Append(xml, xn, "FallbackTriggerPageLimit", FallbackTriggerPageLimit);
            Append(xml, xn, "FallBackTriggerFileSize", FallBackTriggerFileSize);
            // Enums are stored as integers, so renumbering an enum member changes what saved
            // profiles load as.
            Append(xml, xn, "AbbyyProfile", (int)AbbyyProfile);
            // Stored as integers joined by ';', e.g. members with values 3 and 7 are written as
            // "3;7"; LoadLanguages reverses this.
            Append(xml, xn, "Languages", string.Join(";", Languages.Select(p => (int)p)));
            Append(xml, xn, "ColorMode", (int)ColorMode);
            Append(xml, xn, "MrcMode", (int)MrcMode);
            Append(xml, xn, "Scenario", (int)Scenario);
            Append(xml, xn, "ScenarioLargeImage", (int)ScenarioLargeImage);
            Append(xml, xn, "ColorPictureFormat", (int)ColorPictureFormat);
            Append(xml, xn, "ColorPictureFormatLargeImage", (int)ColorPictureFormatLargeImage);
            Append(xml, xn, "BwPictureFormat", (int)BwPictureFormat);
            Append(xml, xn, "BwPictureFormatLargeImage", (int)BwPictureFormatLargeImage);
            Append(xml, xn, "Resolution", Resolution);
            Append(xml, xn, "ResolutionLargeImage", ResolutionLargeImage);
            Append(xml, xn, "JpegQuality", JpegQuality);
            Append(xml, xn, "JpegQualityLargeImage", JpegQualityLargeImage);
            Append(xml, xn, "FillColor", (int)FillColor);
            Append(xml, xn, "BorderColor", (int)BorderColor);
            Append(xml, xn, "TextColor", (int)TextColor);
            Append(xml, xn, "RefusalGroundPrefix", RefusalGroundPrefix);
            Append(xml, xn, "ProducerAlt", ProducerAlt);
            Append(xml, xn, "OcrSettingsProfileId", OcrSettingsProfileId);

            return xn;
        }

        /// <summary>
        /// Load XML settings part.
        /// </summary>
        /// <param name="xnMain">XmlElement from SaveToXml().</param>
        /// <param name="optional">Treat as optional.</param>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base values load first; for each option below, the current property value is the
            // default when its element is missing.
            LoadBaseToXml(xnMain);

            // Negative thread counts become 0, while MaxCpuUsage and MaxMemUsage are taken as
            // stored, with no clamping.
            ThreadCount = Math.Max(0, LoadInt(xnMain, "ThreadCount", ThreadCount, optional));
            MaxCpuUsage = LoadInt(xnMain, "MaxCpuUsage", MaxCpuUsage, optional);
            MaxMemUsage = LoadInt(xnMain, "MaxMemUsage", MaxMemUsage, optional);
            EnhancedCompression = false;
            ApplyPdfUaTagging = true;
            AllowSplitMergeFallback = true;
            // Presence is recorded first, because LoadInt silently returns the default for a
            // missing element, and the legacy flag below must apply only when neither threshold
            // element exists.
            bool hasFallbackPageLimit = xnMain.SelectSingleNode("FallbackTriggerPageLimit") != null;
            bool hasFallbackFileSize = xnMain.SelectSingleNode("FallBackTriggerFileSize") != null;
            FallbackTriggerPageLimit = Math.Max(0, LoadInt(xnMain, "FallbackTriggerPageLimit", FallbackTriggerPageLimit, optional));
            FallBackTriggerFileSize = Math.Max(0, LoadInt(xnMain, "FallBackTriggerFileSize", FallBackTriggerFileSize, optional));
            // When ForceSplitMergeFallback is true and both threshold elements are absent, the
            // thresholds become 1. For example, a profile holding just
            // ForceSplitMergeFallback=true loads with page limit 1 and file size 1.
            if (!hasFallbackPageLimit && !hasFallbackFileSize
                && LoadBool(xnMain, "ForceSplitMergeFallback", false, optional))
            {
                FallbackTriggerPageLimit = 1;
                FallBackTriggerFileSize = 1;
            }
            // Saved integers are cast to enums without a range check; the Abbyy* converters throw
            // later for values they cannot map.
            AbbyyProfile = (RedactionAbbyyProfile)LoadInt(xnMain, "AbbyyProfile", (int)AbbyyProfile, optional);
            Languages = LoadLanguages(xnMain, optional);
            ColorMode = (RedactionImageColorMode)LoadInt(xnMain, "ColorMode", (int)ColorMode, optional);
            MrcMode = (RedactionMrcMode)LoadInt(xnMain, "MrcMode", (int)MrcMode, optional);
            Scenario = (RedactionExportScenario)LoadInt(xnMain, "Scenario", (int)Scenario, optional);
            ScenarioLargeImage = (RedactionExportScenario)LoadInt(xnMain, "ScenarioLargeImage", (int)ScenarioLargeImage, optional);
            ColorPictureFormat = (RedactionColorPictureFormat)LoadInt(xnMain, "ColorPictureFormat", (int)ColorPictureFormat, optional);
            ColorPictureFormatLargeImage = (RedactionColorPictureFormat)LoadInt(xnMain, "ColorPictureFormatLargeImage", (int)ColorPictureFormatLargeImage, optional);
            BwPictureFormat = (RedactionBwPictureFormat)LoadInt(xnMain, "BwPictureFormat", (int)BwPictureFormat, optional);
            BwPictureFormatLargeImage = (RedactionBwPictureFormat)LoadInt(xnMain, "BwPictureFormatLargeImage", (int)BwPictureFormatLargeImage, optional);
            // Values below 10 are raised to 10, e.g. a saved 0 loads as 10, so a loaded profile
            // never fails the Resolution check in Validate.
            Resolution = Math.Max(10, LoadInt(xnMain, "Resolution", Resolution, optional));
            ResolutionLargeImage = Math.Max(10, LoadInt(xnMain, "ResolutionLargeImage", ResolutionLargeImage, optional));
            // Clamped to 1 through 100, e.g. 0 loads as 1 and 150 as 100.
            JpegQuality = Math.Clamp(LoadInt(xnMain, "JpegQuality", JpegQuality, optional), 1, 100);
            JpegQualityLargeImage = Math.Clamp(LoadInt(xnMain, "JpegQualityLargeImage", JpegQualityLargeImage, optional), 1, 100);
            FillColor = (RedactionZoneColor)LoadInt(xnMain, "FillColor", (int)FillColor, optional);
            BorderColor = (RedactionZoneColor)LoadInt(xnMain, "BorderColor", (int)BorderColor, optional);
            TextColor = (RedactionZoneColor)LoadInt(xnMain, "TextColor", (int)TextColor, optional);
            RefusalGroundPrefix = LoadString(xnMain, "RefusalGroundPrefix", RefusalGroundPrefix, optional);
            ProducerAlt = LoadString(xnMain, "ProducerAlt", ProducerAlt, optional);
            // Passes the field as the default, so a missing element keeps whatever id is already
            // linked.
            OcrSettingsProfileId = LoadGuid(xnMain, "OcrSettingsProfileId", _ocrSettingsProfileId, optional);

            // Returns this same instance, now updated, rather than a new object.
            return this;
        }

        /// <summary>
        /// Validate this object.
        /// </summary>
        /// <returns>List with invalid results.</returns>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();
            // A default profile skips every check and always yields an empty result list.
            if (IsDefault)
                return results;

            // Only a lower bound is checked, and only for this resolution; the large-image
            // resolution and the JPEG qualities are not validated here.
            if (Resolution <= 0)
                results.Add(new ValidateResult("Redaction resolution must be greater than zero.", ValidateResult.Weights.Fatal));

            if (Languages == null || Languages.Count == 0)
                results.Add(new ValidateResult("Redaction requires at least one OCR language.", ValidateResult.Weights.Fatal));

            // Only the fill color is refused when None; border and text colors may be None.
            if (FillColor == RedactionZoneColor.None)
                results.Add(new ValidateResult("Redaction fill color cannot be transparent.", ValidateResult.Weights.Fatal));

            // Read once, because each access may raise GetOcrSettingsProfile or scan
            // StoredProfiles again.
            var ocrSettingsProfile = OcrSettingsProfile;
            // An empty id with no resolved profile passes, while a set id that resolves to nothing
            // is fatal. Without an event handler, the resolved profile does not depend on the id.
            if (OcrSettingsProfileId != Guid.Empty && ocrSettingsProfile == null)
                results.Add(new ValidateResult("A redaction OCR settings profile was set, but does not exist.", ValidateResult.Weights.Fatal));
            // A resolved non-default profile must be of the OCR settings type with OcrEngineType
            // equal to Abbyy, ignoring case; a default profile passes either way.
            if (ocrSettingsProfile != null && !ocrSettingsProfile.IsDefault && !IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
                results.Add(new ValidateResult("The redaction OCR settings profile must be Disabled or have enginetype ABBYY.", ValidateResult.Weights.Fatal));

            return results;
        }

        /// <summary>
        /// Load profiles on main (Form) profile object.
        /// </summary>
        public void LoadProfilesToObject()
        {
            var ocrSettingsProfile = OcrSettingsProfile;
            // Adds the resolved non-default OCR profile, and the Contains check prevents a second
            // copy on repeated calls; StoreItems repeats this after its base call.
            if (ocrSettingsProfile != null && !ocrSettingsProfile.IsDefault && !StoredProfiles.Contains(ocrSettingsProfile))
                StoredProfiles.Add(ocrSettingsProfile);
        }

        /// <summary>
        /// Link profiles to this object.
        /// </summary>
        /// <param name="storedProfiles">Collection of available profiles.</param>
        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);
            // After the base call, the id becomes that of the first stored OCR settings profile,
            // or Guid.Empty when none is stored, replacing any earlier id.
            _ocrSettingsProfileId = StoredProfiles
                .OfType<SettingsProfile>()
                .FirstOrDefault(IsOcrSettingsProfile)?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Auto link related profiles.
        /// </summary>
        public override void StoreItems()
        {
            // Base items are stored first; the resolved OCR profile is then added if it is
            // non-default and not yet present.
            base.StoreItems();

            var ocrSettingsProfile = OcrSettingsProfile;
            if (ocrSettingsProfile != null && !ocrSettingsProfile.IsDefault && !StoredProfiles.Contains(ocrSettingsProfile))
                StoredProfiles.Add(ocrSettingsProfile);
        }

        /// <summary>
        /// Check if current object contains the given profile id.
        /// </summary>
        /// <param name="id">Profile id to check.</param>
        /// <returns>True if contained.</returns>
        public override bool HasProfileId(Guid id)
        {
            // Also matches the linked OCR id, so asking for Guid.Empty returns true whenever no
            // OCR profile is linked.
            return base.HasProfileId(id) || OcrSettingsProfileId == id;
        }

        /// <summary>
        /// Replace old profile id with new id.
        /// </summary>
        /// <param name="oldId">Old id.</param>
        /// <param name="newId">New id.</param>
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);
            // Changes the OCR link only when it held the old id.
            if (OcrSettingsProfileId == oldId)
                _ocrSettingsProfileId = newId;
        }

        internal static bool IsAbbyyOcrSettingsProfile(SettingsProfile profile)
        {
            // Any default profile is accepted here regardless of its type; a null profile fails
            // both tests and gives false.
            if (profile?.IsDefault == true)
                return true;

            if (!IsOcrSettingsProfile(profile))
                return false;

            // Reads OcrEngineType by reflection and compares its text with Abbyy, ignoring case; a
            // missing property or a null value gives false.
            return string.Equals(profile
                    .GetType()
                    .GetProperty("OcrEngineType")?
                    .GetValue(profile)?.ToString(),
                "Abbyy",
                StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetOcrSettingsAbbyyProfileName(SettingsProfile profile)
        {
            // Null when the profile is rejected by IsAbbyyOcrSettingsProfile or has no
            // RecogEngineSettings, and the result is then null too.
            object recogEngineSettings = GetOcrEngineSettings(profile);
            string abbyyProfile = recogEngineSettings?.GetType().GetProperty("AbbyyProfile")?.GetValue(recogEngineSettings)?.ToString();
            // A stored name of Default maps to TextExtraction_Accuracy, matching AbbyyProfileName;
            // any other name is returned unchanged.
            return string.Equals(abbyyProfile, "Default", StringComparison.OrdinalIgnoreCase)
                ? RedactionAbbyyProfile.TextExtraction_Accuracy.ToString()
                : abbyyProfile;
        }

        internal static List<string> GetOcrSettingsLanguageCodes(SettingsProfile profile)
        {
            object recogEngineSettings = GetOcrEngineSettings(profile);
            // A missing settings object, a missing property or a value that is not enumerable all
            // yield an empty list.
            if (!(recogEngineSettings?.GetType().GetProperty("Languages")?.GetValue(recogEngineSettings) is System.Collections.IEnumerable languages))
                return [];

            // Each entry becomes text and null or blank entries are dropped, e.g. entries nld,
            // null and an empty string give just "nld".
            return languages.Cast<object>()
                .Select(p => p?.ToString())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
        }

        private static bool IsOcrSettingsProfile(SettingsProfile profile)
        {
            return string.Equals(profile?.GetType().FullName, OcrSettingsTypeName, StringComparison.Ordinal);
        }

        private static object GetOcrEngineSettings(SettingsProfile profile)
        {
            // Default profiles pass this gate too, so the reflection below also runs on default
            // profiles of any type.
            if (!IsAbbyyOcrSettingsProfile(profile))
                return null;

            return profile
                .GetType()
                .GetProperty("RecogEngineSettings")?
                .GetValue(profile);
        }

        private List<RedactionOcrLanguage> LoadLanguages(XmlNode xnMain, bool optional)
        {
            // A missing element returns the current list instance unchanged.
            if (xnMain.SelectSingleNode("Languages") == null)
                return Languages;

            // Empty segments and tokens that are not integers are dropped, e.g. "3;x;;7" gives the
            // members with values 3 and 7. Parsed numbers are cast without checking that the enum
            // defines them.
            List<RedactionOcrLanguage> languages = SettingsLoader
                .LoadString(xnMain, "Languages", optional)
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => int.TryParse(p, out int value) ? value : (int?)null)
                .Where(p => p.HasValue)
                .Select(p => (RedactionOcrLanguage)p.Value)
                .ToList();

            // If no token survives, e.g. "x;y", the list falls back to the single constructor
            // default.
            return languages.Count == 0 ? [RedactionOcrLanguage.nld] : languages;
        }

        private static FREngine.PDFExportScenarioEnum ToAbbyyScenario(RedactionExportScenario scenario)
        {
            // Four members map one to one; any other value, such as an undefined number loaded
            // from XML, throws.
            switch (scenario)
            {
                case RedactionExportScenario.MinSize: return FREngine.PDFExportScenarioEnum.PES_MinSize;
                case RedactionExportScenario.Balanced: return FREngine.PDFExportScenarioEnum.PES_Balanced;
                case RedactionExportScenario.MaxQuality: return FREngine.PDFExportScenarioEnum.PES_MaxQuality;
                case RedactionExportScenario.MaxSpeed: return FREngine.PDFExportScenarioEnum.PES_MaxSpeed;
                default:
                    throw new Exception("Unhandled redaction export scenario: " + scenario.ToString());
            }
        }

        private static FREngine.ColorPictureFormatsEnum ToAbbyyColorPictureFormat(RedactionColorPictureFormat format)
        {
            // Five members map one to one, and any other value throws.
            switch (format)
            {
                case RedactionColorPictureFormat.Auto: return FREngine.ColorPictureFormatsEnum.CPF_Auto;
                case RedactionColorPictureFormat.Jpeg: return FREngine.ColorPictureFormatsEnum.CPF_JPEG;
                case RedactionColorPictureFormat.Jpeg2000: return FREngine.ColorPictureFormatsEnum.CPF_JPEG2000;
                case RedactionColorPictureFormat.Lzw: return FREngine.ColorPictureFormatsEnum.CPF_LZW;
                case RedactionColorPictureFormat.Zip: return FREngine.ColorPictureFormatsEnum.CPF_ZIP;
                default:
                    throw new Exception("Unhandled redaction color picture format: " + format.ToString());
            }
        }

        private static FREngine.BwPictureFormatsEnum ToAbbyyBwPictureFormat(RedactionBwPictureFormat format)
        {
            switch (format)
            {
                case RedactionBwPictureFormat.Auto: return FREngine.BwPictureFormatsEnum.BPF_Auto;
                case RedactionBwPictureFormat.CCITT4: return FREngine.BwPictureFormatsEnum.BPF_CCITT4;
                case RedactionBwPictureFormat.JBIG2: return FREngine.BwPictureFormatsEnum.BPF_JBIG2;
                case RedactionBwPictureFormat.JBIG2Lossless: return FREngine.BwPictureFormatsEnum.BPF_JBIG2_Lossless;
                default:
                    throw new Exception("Unhandled redaction BW picture format: " + format.ToString());
            }
        }

        private static int LoadInt(XmlNode node, string name, int defaultValue, bool optional)
        {
            // Checks for the child element first, so a missing element returns the default without
            // calling SettingsLoader; a present element is parsed by SettingsLoader with the
            // optional flag.
            return node.SelectSingleNode(name) == null ? defaultValue : SettingsLoader.LoadInteger(node, name, optional);
        }

        private static bool LoadBool(XmlNode node, string name, bool defaultValue, bool optional)
        {
            // Same presence check as LoadInt, used only for the legacy ForceSplitMergeFallback
            // flag.
            return node.SelectSingleNode(name) == null ? defaultValue : SettingsLoader.LoadBoolean(node, name, optional);
        }

        private static string LoadString(XmlNode node, string name, string defaultValue, bool optional)
        {
            return node.SelectSingleNode(name) == null ? defaultValue : SettingsLoader.LoadString(node, name, optional);
        }

        private static Guid LoadGuid(XmlNode node, string name, Guid defaultValue, bool optional)
        {
            return node.SelectSingleNode(name) == null ? defaultValue : SettingsLoader.LoadGuid(node, name, optional);
        }

        private static void Append(XmlDocument xml, XmlNode parent, string name, object value)
        {
            XmlElement child = xml.CreateElement(name);
            // A null value writes an empty element; other values use ToString, so a bool becomes
            // True or False and an int its decimal text.
            child.InnerText = value?.ToString() ?? string.Empty;
            parent.AppendChild(child);
        }
    }
}
