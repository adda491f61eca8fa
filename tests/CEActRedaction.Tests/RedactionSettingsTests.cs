/*
 * Runs RedactionSettings through XML save and load, the clamping applied on load, its Validate
 * rules, its link to a recognition OCR profile, and its conversions to FREngine enums. Load wraps
 * bare child elements in a root named after the settings type. Reload saves a whole object and
 * reads it back, and most tests start from one of these two helpers. Tests that use the static
 * GetOcrSettingsProfile event subscribe in try and unsubscribe in finally, and test
 * parallelization is turned off for the assembly, because every instance shares that event. The
 * small OcrSettings class at the end supplies the engine type, profile name and language list that
 * the OCR-profile tests change.
 */
using System.Xml;
using CEActRedaction.Settings;
using CECommon.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEActRedaction.Tests
{
    public class RedactionSettingsTests
    {
        /// <summary>
        /// Comparing the XML of the original with the XML of the reloaded copy checks every saved
        /// property at once, not only the ones asserted by name.
        /// </summary>
        [Fact]
        public void SaveThenLoadGivesTheSameProfile()
        {
            var settings = new RedactionSettings
            {
                ThreadCount = 3,
                MaxCpuUsage = 70,
                FallbackTriggerPageLimit = 25,
                FallBackTriggerFileSize = 51200,
                AbbyyProfile = RedactionAbbyyProfile.DocumentArchiving_Speed,
                Languages = [RedactionOcrLanguage.eng, RedactionOcrLanguage.deu],
                ColorMode = RedactionImageColorMode.Mono,
                Scenario = RedactionExportScenario.MaxQuality,
                ColorPictureFormat = RedactionColorPictureFormat.Zip,
                Resolution = 150,
                JpegQuality = 60,
                FillColor = RedactionZoneColor.Black,
                BorderColor = RedactionZoneColor.None,
                RefusalGroundPrefix = "Art. 5.1",
                ProducerAlt = "Redaction",
                OcrSettingsProfileId = Guid.NewGuid()
            };

            // The round trip goes through a string into a fresh XmlDocument, so the loaded object
            // shares no nodes with the saved one.
            var loaded = Reload(settings);

            Assert.Equal(settings.Id, loaded.Id);
            Assert.Equal(SaveXml(settings), SaveXml(loaded));
            Assert.Equal([RedactionOcrLanguage.eng, RedactionOcrLanguage.deu], loaded.Languages);
        }

        [Fact]
        public void LoadAppliesTheFloorsClampsAndForcedFlags()
        {
            // ForceSplitMergeFallback is true here, but the new trigger keys are also present, so
            // the legacy rule does not fire and both triggers only get the floor of 0.
            var loaded = Load(
                "<ThreadCount>-4</ThreadCount><Resolution>-5</Resolution><ResolutionLargeImage>150</ResolutionLargeImage>" +
                "<JpegQuality>0</JpegQuality><JpegQualityLargeImage>120</JpegQualityLargeImage>" +
                "<FallbackTriggerPageLimit>-1</FallbackTriggerPageLimit><FallBackTriggerFileSize>-9</FallBackTriggerFileSize>" +
                "<ApplyPdfUaTagging>false</ApplyPdfUaTagging><AllowSplitMergeFallback>false</AllowSplitMergeFallback>" +
                "<EnhancedCompression>true</EnhancedCompression><ForceSplitMergeFallback>true</ForceSplitMergeFallback>" +
                "<Languages>0;1</Languages>");

            // The floors differ by field: -4 threads becomes 0, while -5 resolution becomes 10,
            // and 150 for the large-image resolution passes unchanged.
            Assert.Equal(0, loaded.ThreadCount);
            Assert.Equal(10, loaded.Resolution);
            Assert.Equal(150, loaded.ResolutionLargeImage);
            // The JPEG qualities are clamped at both ends: 0 becomes 1 and 120 becomes 100.
            Assert.Equal(1, loaded.JpegQuality);
            Assert.Equal(100, loaded.JpegQualityLargeImage);
            Assert.Equal(0, loaded.FallbackTriggerPageLimit);
            Assert.Equal(0, loaded.FallBackTriggerFileSize);
            // These three flags come back as fixed values whatever the XML says: the two fallback
            // and tagging flags read true and EnhancedCompression reads false.
            Assert.True(loaded.ApplyPdfUaTagging);
            Assert.True(loaded.AllowSplitMergeFallback);
            Assert.False(loaded.EnhancedCompression);
            // The numeric list "0;1" is read as enum values and keeps its written order, giving
            // nld then eng.
            Assert.Equal([RedactionOcrLanguage.nld, RedactionOcrLanguage.eng], loaded.Languages);
        }

        [Fact]
        public void LegacyForcedFallbackAppliesOnlyWithoutTheNewTriggerKeys()
        {
            // The second document differs only by one new trigger key, and even the value 0 is
            // enough to switch off the legacy mapping.
            var legacy = Load("<ForceSplitMergeFallback>true</ForceSplitMergeFallback>");
            var newer = Load("<ForceSplitMergeFallback>true</ForceSplitMergeFallback><FallBackTriggerFileSize>0</FallBackTriggerFileSize>");

            // With only the legacy flag, both triggers become 1; in the second document the page
            // limit, which is absent, keeps 0.
            Assert.Equal((1, 1), (legacy.FallbackTriggerPageLimit, legacy.FallBackTriggerFileSize));
            Assert.Equal((0, 0), (newer.FallbackTriggerPageLimit, newer.FallBackTriggerFileSize));
        }

        [Fact]
        public void LanguagesFallBackToDutchAndMissingNodesKeepTheirValues()
        {
            // "x;;y" has no parseable entry, so the list falls back to nld alone instead of
            // staying empty. An empty root keeps the constructor defaults.
            var unparsable = Load("<Languages>x;;y</Languages>");
            var missing = Load(string.Empty);

            Assert.Equal([RedactionOcrLanguage.nld], unparsable.Languages);
            Assert.Equal(200, missing.Resolution);
            Assert.Equal(RedactionZoneColor.Grey, missing.FillColor);
        }

        [Fact]
        public void RequiredValueThatIsMissingOrInvalidThrowsNamingTheNode()
        {
            // With optional false, an unparsable value throws a plain Exception whose message
            // names the node.
            var exception = Assert.Throws<Exception>(() => Load("<Resolution>high</Resolution>", optional: false));

            Assert.Contains("Resolution", exception.Message);
            // With optional true, the same bad value yields 10, the resolution floor, not the
            // default of 200 that an absent node keeps.
            Assert.Equal(10, Load("<Resolution>high</Resolution>").Resolution);
        }

        [Fact]
        public void ValidateReportsEachFatalRule()
        {
            // MissingProfile answers null for every id, so the random OcrSettingsProfileId below
            // resolves to nothing and the "does not exist" rule fires.
            RedactionSettings.GetOcrSettingsProfile += MissingProfile;
            try
            {
                var settings = new RedactionSettings
                {
                    Resolution = 0,
                    Languages = [],
                    FillColor = RedactionZoneColor.None,
                    OcrSettingsProfileId = Guid.NewGuid()
                };

                // Each of the four invalid settings gives one Fatal message: zero resolution, an
                // empty language list, a None fill colour, and the unresolved profile.
                var messages = settings.Validate().Select(p => (p.Message, p.Weight)).ToList();

                Assert.Equal(4, messages.Count);
                Assert.All(messages, p => Assert.Equal(ValidateResult.Weights.Fatal, p.Weight));
                Assert.Contains(messages, p => p.Message.Contains("resolution"));
                Assert.Contains(messages, p => p.Message.Contains("OCR language"));
                Assert.Contains(messages, p => p.Message.Contains("transparent"));
                Assert.Contains(messages, p => p.Message.Contains("does not exist"));
                // With IsDefault set, Validate returns nothing even though the same invalid values
                // are still in place.
                settings.IsDefault = true;
                Assert.Empty(settings.Validate());
            }
            finally
            {
                // Unsubscribing keeps the null-returning handler from leaking into other tests
                // through the static event.
                RedactionSettings.GetOcrSettingsProfile -= MissingProfile;
            }
        }

        [Fact]
        public void OcrProfileMustBeAbbyyUnlessDefault()
        {
            var settings = new RedactionSettings();
            // A stored profile whose engine is not ABBYY fails validation until that profile is
            // itself marked default.
            settings.StoredProfiles.Add(new CEActRecognition.Settings.OcrSettings { OcrEngineType = "Tesseract" });

            Assert.Contains(settings.Validate(), p => p.Message.Contains("enginetype ABBYY"));
            settings.StoredProfiles[0].IsDefault = true;
            Assert.Empty(settings.Validate());
        }

        [Fact]
        public void OcrProfileLinksThroughStoredProfilesAndIds()
        {
            var ocr = new CEActRecognition.Settings.OcrSettings();
            var other = new CEActRecognition.Settings.OcrSettings();
            var settings = new RedactionSettings { OcrSettingsProfileId = ocr.Id };

            // Linking keeps only the candidate whose Id equals OcrSettingsProfileId. The other
            // candidate is dropped, and OcrSettingsProfile returns the same instance.
            settings.LinkStoredProfiles([other, ocr]);

            Assert.Same(ocr, Assert.Single(settings.StoredProfiles));
            Assert.Same(ocr, settings.OcrSettingsProfile);
            Assert.True(settings.HasProfileId(ocr.Id));
            Assert.False(settings.HasProfileId(other.Id));

            var newId = Guid.NewGuid();
            // ReplaceProfileId rewrites the stored id when the old id matches.
            settings.ReplaceProfileId(ocr.Id, newId);
            Assert.Equal(newId, settings.OcrSettingsProfileId);

            settings.StoredProfiles.Clear();
            // The id is now newId, which matches no candidate, so linking clears it to Guid.Empty
            // and stores nothing.
            settings.LinkStoredProfiles([other]);
            Assert.Empty(settings.StoredProfiles);
            Assert.Equal(Guid.Empty, settings.OcrSettingsProfileId);
        }

        [Fact]
        public void OcrProfileHandlerDecidesAndIsStoredOnce()
        {
            var ocr = new CEActRecognition.Settings.OcrSettings();
            // The handler resolves only the one known id; any other id gets null.
            Func<Guid, SettingsProfile> handler = id => id == ocr.Id ? ocr : null!;
            RedactionSettings.GetOcrSettingsProfile += handler;
            try
            {
                var settings = new RedactionSettings { OcrSettingsProfileId = ocr.Id };
                // Storing twice, with a load in between, still leaves one stored profile, so
                // storing the same profile again adds no duplicate.
                settings.StoreItems();
                settings.LoadProfilesToObject();
                settings.StoreItems();

                Assert.Same(ocr, Assert.Single(settings.StoredProfiles));
                // The property is looked up by the current id, so pointing at an unknown id gives
                // null instead of the earlier profile.
                settings.OcrSettingsProfileId = Guid.NewGuid();
                Assert.Null(settings.OcrSettingsProfile);
            }
            finally
            {
                RedactionSettings.GetOcrSettingsProfile -= handler;
            }
        }

        [Fact]
        public void OcrProfileEngineSettingsGiveProfileNameAndLanguages()
        {
            var ocr = new CEActRecognition.Settings.OcrSettings();
            // "Default" here replaces the class default of DocumentConversion_Accuracy, and the
            // test expects it to map to TextExtraction_Accuracy.
            ocr.RecogEngineSettings.AbbyyProfile = "Default";
            ocr.RecogEngineSettings.Languages = ["eng", " ", "fra"];

            Assert.Equal("TextExtraction_Accuracy", RedactionSettings.GetOcrSettingsAbbyyProfileName(ocr));
            // The blank entry " " is dropped, leaving eng and fra in order.
            Assert.Equal(["eng", "fra"], RedactionSettings.GetOcrSettingsLanguageCodes(ocr));
            ocr.OcrEngineType = "Tesseract";
            // Once the engine is not ABBYY, both helpers give nothing: a null name and an empty
            // list.
            Assert.Null(RedactionSettings.GetOcrSettingsAbbyyProfileName(ocr));
            Assert.Empty(RedactionSettings.GetOcrSettingsLanguageCodes(ocr));
        }

        [Fact]
        public void AbbyyConversionsMapEveryValueAndThrowOnUnknownOnes()
        {
            // Each ABBYY-facing property is set to a distinct value, so a swapped mapping between
            // the normal and large-image variants would show up.
            var settings = new RedactionSettings
            {
                ColorMode = RedactionImageColorMode.Mono,
                MrcMode = RedactionMrcMode.Disabled,
                Scenario = RedactionExportScenario.MinSize,
                ScenarioLargeImage = RedactionExportScenario.MaxSpeed,
                ColorPictureFormat = RedactionColorPictureFormat.Jpeg2000,
                ColorPictureFormatLargeImage = RedactionColorPictureFormat.Lzw,
                BwPictureFormat = RedactionBwPictureFormat.JBIG2Lossless,
                BwPictureFormatLargeImage = RedactionBwPictureFormat.CCITT4
            };

            Assert.Equal(FREngine.PictureColorityModeEnum.PCM_BlackWhite, settings.AbbyyColorMode);
            Assert.Equal(FREngine.PDFMRCModeEnum.PMM_Disabled, settings.AbbyyMrcMode);
            Assert.Equal(FREngine.PDFExportScenarioEnum.PES_MinSize, settings.AbbyyScenario);
            Assert.Equal(FREngine.PDFExportScenarioEnum.PES_MaxSpeed, settings.AbbyyScenarioLargeImage);
            Assert.Equal(FREngine.ColorPictureFormatsEnum.CPF_JPEG2000, settings.AbbyyColorPictureFormat);
            Assert.Equal(FREngine.ColorPictureFormatsEnum.CPF_LZW, settings.AbbyyColorPictureFormatLargeImage);
            Assert.Equal(FREngine.BwPictureFormatsEnum.BPF_JBIG2_Lossless, settings.AbbyyBwPictureFormat);
            Assert.Equal(FREngine.BwPictureFormatsEnum.BPF_CCITT4, settings.AbbyyBwPictureFormatLargeImage);
            Assert.Equal("TextExtraction_Accuracy", new RedactionSettings().AbbyyProfileName);
            Assert.Equal("BookArchiving_Speed", new RedactionSettings { AbbyyProfile = RedactionAbbyyProfile.BookArchiving_Speed }.AbbyyProfileName);

            // These numbers lie outside the enums, yet loading accepts them; only reading the
            // converted FREngine properties throws.
            var unknown = Load("<ColorMode>7</ColorMode><MrcMode>9</MrcMode><Scenario>9</Scenario><ColorPictureFormat>4</ColorPictureFormat><BwPictureFormat>9</BwPictureFormat>");
            Assert.Throws<Exception>(() => unknown.AbbyyColorMode);
            Assert.Throws<Exception>(() => unknown.AbbyyMrcMode);
            Assert.Throws<Exception>(() => unknown.AbbyyScenario);
            Assert.Throws<Exception>(() => unknown.AbbyyColorPictureFormat);
            Assert.Throws<Exception>(() => unknown.AbbyyBwPictureFormat);
        }

        /// <summary>
        /// Always answers null, so any profile id counts as missing.
        /// </summary>
        private static SettingsProfile MissingProfile(Guid id) => null!;

        /// <summary>
        /// Serialising to OuterXml lets two objects be compared as plain strings.
        /// </summary>
        private static string SaveXml(RedactionSettings settings) => settings.SaveToXml(new XmlDocument()).OuterXml;

        private static RedactionSettings Reload(RedactionSettings settings)
        {
            var xml = new XmlDocument();
            xml.LoadXml(SaveXml(settings));
            return (RedactionSettings)new RedactionSettings().LoadFromXml(xml.DocumentElement!, true);
        }

        /// <summary>
        /// Defaults to optional loading, which substitutes values instead of throwing on bad or
        /// missing nodes.
        /// </summary>
        private static RedactionSettings Load(string children, bool optional = true)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<CEActRedaction.Settings.RedactionSettings>" + children + "</CEActRedaction.Settings.RedactionSettings>");
            return (RedactionSettings)new RedactionSettings().LoadFromXml(xml.DocumentElement!, optional);
        }
    }
}

namespace CEActRecognition.Settings
{
    /// <summary>
    /// The recognition activity's OCR profile as the host hands it in; read by reflection.
    /// </summary>
    public class OcrSettings : SettingsProfile
    {
        /// <summary>
        /// Tests set this to "Tesseract" to take the non-ABBYY branches.
        /// </summary>
        public string OcrEngineType { get; set; } = "Abbyy";

        public EngineSettings RecogEngineSettings { get; } = new EngineSettings();

        /// <summary>
        /// Only an empty element named after the type is written, and LoadFromXml below returns the
        /// object unchanged, so this profile carries no state through XML.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml) => xml.CreateElement(GetType().FullName!);

        public override CECommon.Interfaces.ISettingsObject LoadFromXml(XmlNode xnMain, bool optional) => this;

        public class EngineSettings
        {
            public string AbbyyProfile { get; set; } = "DocumentConversion_Accuracy";

            public List<string> Languages { get; set; } = [];
        }
    }
}
