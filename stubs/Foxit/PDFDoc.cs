// Stand-in for the Foxit PDF SDK (stubs/Foxit): documents over PDFsharp and their metadata, the
// Info dictionary and XMP.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfStubSupport;

namespace foxit.pdf
{
    public class PDFDoc : IDisposable
    {
        private readonly string _fileName;

        public PDFDoc(string fileName) => _fileName = fileName;

        [Flags]
        public enum SaveFlags
        {
            e_SaveFlagNormal = 0,
            e_SaveFlagIncremental = 0x1,
            e_SaveFlagNoOriginal = 0x2,
            e_SaveFlagXRefStream = 0x8,
            e_SaveFlagRemoveRedundantObjects = 0x10
        }

        internal PdfDocument Pdf { get; private set; } = null!;

        internal XmpPacket Xmp { get; private set; } = null!;

        public common.ErrorCode Load(byte[]? password = null)
        {
            if (!common.Library.IsInitialized)
                return common.ErrorCode.e_ErrNotLoaded;

            if (!File.Exists(_fileName))
                return common.ErrorCode.e_ErrFile;

            try
            {
                // The password argument is never used, so a file that needs a password cannot be
                // opened here, unlike Foxit, which opens it with the right one.
                Pdf = PdfReader.Open(_fileName, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException exception) when (exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                return common.ErrorCode.e_ErrPassword;
            }
            catch (Exception)
            {
                return common.ErrorCode.e_ErrFormat;
            }

            Xmp = XmpPacket.Read(Pdf);
            return common.ErrorCode.e_ErrSuccess;
        }

        public PDFPage GetPage(int index) => new PDFPage(this, Pdf.Pages[index]);

        /// <summary>
        /// Fonts cannot be embedded: no font programs are available to this stand-in.
        /// </summary>
        public common.Progressive StartEmbedAllFonts(object? pause)
            => throw new NotSupportedException("Embedding fonts is not supported: no font programs are available.");

        /// <summary>
        /// Writes the whole document with its current objects only.
        /// </summary>
        public bool SaveAs(string fileName, uint saveFlags)
        {
            // saveFlags is ignored, so an incremental save and the other flags have no effect, and
            // the call always reports true.
            PdfSaver.Save(Pdf, fileName, Xmp);
            return true;
        }

        public void Dispose() => Pdf?.Dispose();
    }

    /// <summary>
    /// Standard keys stand in the Info dictionary and, where XMP has one, in XMP. Custom keys are
    /// the other Info entries and the other XMP properties ("prefix:name").
    /// </summary>
    public class Metadata : IDisposable
    {
        private static readonly Dictionary<string, (string? Info, string? Xmp)> StandardKeys = new()
        {
            ["Title"] = ("/Title", "dc:title"),
            ["Author"] = ("/Author", "dc:creator"),
            ["Subject"] = ("/Subject", null),
            ["Keywords"] = ("/Keywords", "pdf:Keywords"),
            ["Creator"] = ("/Creator", null),
            ["Producer"] = ("/Producer", "pdf:Producer"),
            ["CreationDate"] = ("/CreationDate", null),
            ["ModDate"] = ("/ModDate", null),
            ["CreatorTool"] = (null, "xmp:CreatorTool"),
            ["Description"] = (null, "dc:description")
        };

        private readonly PDFDoc _document;

        public Metadata(PDFDoc document) => _document = document;

        public bool IsEmpty() => _document.Pdf.Info.Elements.Count == 0 && _document.Xmp.IsEmpty;

        /// <summary>
        /// An empty value removes the key.
        /// </summary>
        public void SetValues(string key, common.WStringArray values)
        {
            var value = string.Join("; ", Enumerable.Range(0, (int)values.GetSize()).Select(p => values.GetAt((uint)p)));
            var (info, xmp) = StandardKeys.TryGetValue(key, out var keys) ? keys : ("/" + key, null);
            if (info != null)
            {
                if (value.Length == 0)
                    _document.Pdf.Info.Elements.Remove(info);
                else
                    _document.Pdf.Info.Elements.SetString(info, value);
            }

            if (xmp != null)
            {
                if (value.Length == 0)
                    _document.Xmp.Remove(xmp);
                else
                    _document.Xmp.Set(xmp, value);
            }
        }

        public common.WStringArray GetCustomerKeys()
        {
            var keys = new common.WStringArray();
            foreach (var key in _document.Pdf.Info.Elements.Keys.Select(p => p.TrimStart('/')).Where(p => !StandardKeys.ContainsKey(p)))
                keys.Add(key);
            foreach (var key in _document.Xmp.Keys.Where(p => StandardKeys.Values.All(standard => standard.Xmp != p)))
                keys.Add(key);
            return keys;
        }

        public bool RemoveCustomerKey(string key)
            => _document.Pdf.Info.Elements.Remove("/" + key) | _document.Xmp.Remove(key);

        public void Dispose()
        {
        }
    }
}

namespace foxit.pdf.objects
{
    /// <summary>
    /// A dictionary in page content, such as the properties of a marked-content item.
    /// </summary>
    public class PDFDictionary
    {
        internal PDFDictionary(Dictionary<string, object?> entries) => Entries = entries;

        internal Dictionary<string, object?> Entries { get; }

        public static PDFDictionary Create() => new PDFDictionary(new Dictionary<string, object?>());

        public void SetAtString(string key, string value)
        {
            var text = PdfSaver.EncodeText(value);
            Entries["/" + key] = text[0] == '('
                ? System.Text.Encoding.Latin1.GetBytes(value)
                : Convert.FromHexString(text[1..^1]);
        }
    }
}
