namespace CEActRedaction.Settings
{
    /// <summary>
    /// De kleur van de redactiezones op de uitvoerafbeeldingen.
    /// The color of the redaction zones on the output images.
    /// </summary>
    public enum RedactionZoneColor
    {
        /// <summary>Zwart / Black</summary>
        Black,
        /// <summary>Blauw / Blue</summary>
        Blue,
        /// <summary>Groen / Green</summary>
        Green,
        /// <summary>Grijs / Grey</summary>
        Grey,
        /// <summary>Oranje / Orange</summary>
        Orange,
        /// <summary>Rood / Red</summary>
        Red,
        /// <summary>Geel / Yellow</summary>
        Yellow,
        /// <summary>Wit / White</summary>
        White,
        /// <summary>Geen kleur / No color</summary>
        None,
        /// <summary>Donkergrijs / Dark grey</summary>
        DarkGrey
    }

    /// <summary>Kleurmodus van het uitvoerdocument / Color mode of the output document.</summary>
    public enum RedactionImageColorMode
    {
        /// <summary>Kleuren / Colours.</summary>
        Color,
        /// <summary>Zwart/wit / Mono.</summary>
        Mono = 2,
        /// <summary>Grijstinten / Grayscale.</summary>
        GrayScale = 1
    }

    /// <summary>Taal voor tekstherkenning / Language for text recognition.</summary>
    public enum RedactionOcrLanguage
    {
        /// <summary>Nederlands / Dutch.</summary>
        nld,
        /// <summary>Engels / English.</summary>
        eng,
        /// <summary>Duits / German.</summary>
        deu,
        /// <summary>Frans / French.</summary>
        fra
    }

    /// <summary>
    /// Lists the compression choices for black-and-white (one bit per pixel) images. Members carry
    /// no explicit values, so Auto is 0, CCITT4 is 1, JBIG2 is 2 and JBIG2Lossless is 3. Inserting
    /// or reordering members shifts these numbers, which changes the meaning of any value already
    /// stored or cast from an integer. Add new members at the end instead.
    /// </summary>
    public enum RedactionBwPictureFormat
    {
        /// <summary>
        /// Detecteer beste formaat uit JBIG2 of CCITT4 / Detect the best format out of JBIG2 or CCITT4.
        /// </summary>
        Auto,
        /// <summary>
        /// Groupe4 (fax) / Group4 (fax).
        /// </summary>
        CCITT4,
        /// <summary>
        /// JBIG2.
        /// </summary>
        JBIG2,
        /// <summary>
        /// JBIG2 lossless mode / JBIG2 lossless mode.
        /// </summary>
        JBIG2Lossless
    }

    /// <summary>
    /// Compressieformaat voor kleurafbeeldingen.
    /// Compression format for color images.
    /// </summary>
    public enum RedactionColorPictureFormat
    {
        /// <summary>
        /// Automatische keuze / Automatic choice.
        /// </summary>
        Auto,
        /// <summary>
        /// Hoge compressie / Best compression.
        /// </summary>
        Jpeg2000,
        /// <summary>
        /// Goede compressie / Good compression.
        /// </summary>
        Jpeg,
        /// <summary>
        /// Lage compressie / Low compression.
        /// </summary>
        Lzw,
        /// <summary>
        /// Deflate compressie / Deflate compression.
        /// </summary>
        Zip = 5
    }

    /// <summary>
    /// De afweging tussen grootte, snelheid en kwaliteit bij het exporteren van documenten.
    /// </summary>
    public enum RedactionExportScenario
    {
        /// <summary>
        /// Zo klein mogelijke bestanden.
        /// </summary>
        MinSize,
        /// <summary>
        /// Evenwicht tussen grootte en kwaliteit.
        /// </summary>
        Balanced,
        /// <summary>
        /// Zo snel mogelijk.
        /// </summary>
        MaxSpeed,
        /// <summary>
        /// Zo hoog mogelijke kwaliteit.
        /// </summary>
        MaxQuality
    }

    /// <summary>
    /// MRC = Mixed Raster Content.
    /// </summary>
    public enum RedactionMrcMode
    {
        /// <summary>
        /// Geen MRC / MRC disabled.
        /// </summary>
        Disabled,
        /// <summary>
        /// Altijd MRC / MRC always used.
        /// </summary>
        Always,
        /// <summary>
        /// De software beslist zelf over MRC / The software auto decides.
        /// </summary>
        Auto
    }

    /// <summary>
    /// Lists the recognition profiles for the ABBYY FineReader Engine, one member per profile.
    /// Members are numbered implicitly from 0 (Default) to 10 (EngineeringDrawingsProcessing).
    /// Because the values are implicit, reordering or inserting members changes the number behind
    /// every later profile. Any code that maps these members to the engine's profile names must
    /// match them member for member. A profile added here with no matching entry in that mapping is
    /// not available to the engine.
    /// </summary>
    public enum RedactionAbbyyProfile
    {
        /// <summary>
        /// Default recognition profile.
        /// </summary>
        Default,
        /// <summary>
        /// Document conversion in cases where the maximum accuracy is required.
        /// </summary>
        DocumentConversion_Accuracy,
        /// <summary>
        /// Document conversion in cases where the processing speed is critical.
        /// </summary>
        DocumentConversion_Speed,
        /// <summary>
        /// Archiving documents in cases where the maximum accuracy is required.
        /// </summary>
        DocumentArchiving_Accuracy,
        /// <summary>
        /// Archiving documents in cases where the processing speed is critical.
        /// </summary>
        DocumentArchiving_Speed,
        /// <summary>
        /// Archiving books in cases where the maximum accuracy is required.
        /// </summary>
        BookArchiving_Accuracy,
        /// <summary>
        /// Archiving books in cases where the processing speed is critical.
        /// </summary>
        BookArchiving_Speed,
        /// <summary>
        /// Extracting text in cases where the maximum recognition accuracy is required.
        /// </summary>
        TextExtraction_Accuracy,
        /// <summary>
        /// Extracting text in cases where the processing speed is critical.
        /// </summary>
        TextExtraction_Speed,
        /// <summary>
        /// Recognition of fields in document cases where the maximum recognition accuracy is required.
        /// </summary>
        FieldLevelRecognition,
        /// <summary>
        /// Processing engineering drawings.
        /// </summary>
        EngineeringDrawingsProcessing
    }
}
