// Stand-in for Aspose.PDF (stubs/Aspose.Pdf), which comes only with a paid licence: a document
// over PDFsharp with the members the redaction code calls.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfStubSupport;

namespace Aspose.Pdf
{
    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public sealed class Document : IDisposable
    {
        private PdfDocument? _importSource;

        public Document()
        {
            Pdf = new PdfDocument();
            Xmp = new XmpPacket();
            Pages = new PageCollection(this);
        }

        /// <summary>
        /// A PDF with only an owner password opens: its pages are imported into a new, unprotected
        /// document. One that needs a user password throws InvalidPasswordException.
        /// </summary>
        public Document(string fileName)
        {
            SourcePath = fileName;
            try
            {
                Pdf = PdfReader.Open(fileName, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException exception) when (exception.Message.Contains("owner password", StringComparison.OrdinalIgnoreCase))
            {
                _importSource = PdfReader.Open(fileName, PdfDocumentOpenMode.Import);
                Pdf = new PdfDocument();
                foreach (var page in _importSource.Pages)
                    Pdf.AddPage(page);
            }
            catch (PdfReaderException exception) when (exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPasswordException("The PDF document is protected by a password: " + fileName, exception);
            }

            Xmp = XmpPacket.Read(Pdf);
            Pages = new PageCollection(this);
        }

        public PageCollection Pages { get; }

        public DocumentInfo Info => new DocumentInfo(Pdf.Info);

        public Metadata Metadata => new Metadata(Xmp);

        public EmbeddedFileCollection EmbeddedFiles => new EmbeddedFileCollection(Pdf);

        /// <summary>
        /// True when the document carries the PDF/UA claims: marked content, a structure tree
        /// and the XMP identification pdfuaid:part 1.
        /// </summary>
        public bool IsPdfUaCompliant
        {
            get
            {
                var catalog = Pdf.Internals.Catalog.Elements;
                return catalog.GetDictionary("/MarkInfo")?.Elements.GetBoolean("/Marked") == true
                       && catalog.GetDictionary("/StructTreeRoot") != null
                       && Xmp.Get("pdfuaid:part") == "1";
            }
        }

        internal PdfDocument Pdf { get; }

        internal XmpPacket Xmp { get; }

        internal string? SourcePath { get; }

        public void Save(string outputFileName) => PdfSaver.Save(Pdf, outputFileName, Xmp);

        /// <summary>
        /// Removes the resources that no page's content names, so their objects are not written.
        /// </summary>
        public void OptimizeResources(Optimization.OptimizationOptions options)
        {
            if (!options.RemoveUnusedObjects && !options.RemoveUnusedStreams)
                return;

            var usedNames = new Dictionary<PdfDictionary, HashSet<string>>(ReferenceEqualityComparer.Instance);
            foreach (var page in Pdf.Pages)
            {
                var names = ContentParser.Parse(ContentParser.ReadContent(page))
                    .SelectMany(p => p.Operands.OfType<PdfNameToken>().Select(name => name.Name));
                if (!usedNames.TryGetValue(page.Resources, out var set))
                    usedNames[page.Resources] = set = new HashSet<string>();
                set.UnionWith(names);
            }

            foreach (var (resources, names) in usedNames)
            {
                foreach (var category in new[] { "/XObject", "/Font", "/ExtGState", "/Pattern", "/Shading", "/Properties" })
                {
                    var entries = resources.Elements.GetDictionary(category);
                    foreach (var key in entries?.Elements.Keys.Where(p => !names.Contains(p)).ToList() ?? new List<string>())
                        entries!.Elements.Remove(key);
                }
            }
        }

        public void Dispose()
        {
            _importSource?.Dispose();
            Pdf.Dispose();
        }

        internal PdfPage GetImportablePage(int index)
        {
            if (_importSource == null)
            {
                if (SourcePath == null)
                    throw new NotSupportedException("Pages of a document that was not read from a file cannot be added to another document.");

                _importSource = PdfReader.Open(SourcePath, PdfDocumentOpenMode.Import);
            }

            return _importSource.Pages[index];
        }
    }

    public sealed class DocumentInfo
    {
        private readonly PdfDocumentInformation _info;

        internal DocumentInfo(PdfDocumentInformation info) => _info = info;

        public DateTime CreationDate
        {
            get => _info.CreationDate;
            set => _info.CreationDate = value;
        }

        public DateTime ModDate
        {
            get => _info.ModificationDate;
            set => _info.ModificationDate = value;
        }

        public string Title
        {
            get => _info.Title;
            set => _info.Title = value;
        }

        public string Producer
        {
            get => _info.Elements.GetString("/Producer");
            set => _info.Elements.SetString("/Producer", value);
        }

        public string Creator
        {
            get => _info.Creator;
            set => _info.Creator = value;
        }

        public void Clear() => _info.Elements.Clear();
    }

    public sealed class XmpValue
    {
        private readonly string _value;

        public XmpValue(string value) => _value = value;

        public static explicit operator XmpValue(string value) => new XmpValue(value);

        public override string ToString() => _value;
    }

    /// <summary>
    /// The XMP properties keyed "prefix:name". Setting a key whose prefix has no namespace throws.
    /// </summary>
    public sealed class Metadata
    {
        private readonly XmpPacket _xmp;

        internal Metadata(XmpPacket xmp) => _xmp = xmp;

        public XmpValue? this[string key]
        {
            get => _xmp.Get(key) is { } value ? new XmpValue(value) : null;
            set
            {
                if (value == null)
                    _xmp.Remove(key);
                else
                    _xmp.Set(key, value.ToString());
            }
        }

        public void Clear() => _xmp.Clear();

        public void RegisterNamespaceUri(string prefix, string namespaceUri) => _xmp.RegisterNamespace(prefix, namespaceUri);
    }

    public sealed class EmbeddedFileCollection
    {
        private readonly PdfDocument _pdf;

        internal EmbeddedFileCollection(PdfDocument pdf) => _pdf = pdf;

        public int Count => CountNames(Names?.Elements.GetDictionary("/EmbeddedFiles"));

        private PdfDictionary? Names => _pdf.Internals.Catalog.Elements.GetDictionary("/Names");

        public void Delete() => Names?.Elements.Remove("/EmbeddedFiles");

        private static int CountNames(PdfDictionary? node)
        {
            if (node == null)
                return 0;

            var count = (node.Elements.GetArray("/Names")?.Elements.Count ?? 0) / 2;
            var kids = node.Elements.GetArray("/Kids");
            for (var i = 0; kids != null && i < kids.Elements.Count; i++)
                count += CountNames(kids.Elements.GetDictionary(i));
            return count;
        }
    }
}
