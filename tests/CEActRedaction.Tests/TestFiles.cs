/*
 * Builds the fixtures the redaction tests run against. A throwaway temp folder writes PDFs either
 * through PdfSharp or character by character with a hand-built cross-reference table. A fake host
 * process hands workflow documents to the code under test and records the usage it reports back.
 * Reflection helpers call non-public methods and list live child processes. Files made by a
 * TestFolder last only until it is disposed, and TestProcess.Document points a workflow document
 * at such a file, carrying the given OCR lines as extraction alternatives.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using PdfSharp.Pdf;

namespace CEActRedaction.Tests
{
    /// <summary>
    /// PDFs made for the tests, in a folder of their own that is removed afterwards.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The Path initializer runs before this constructor body, so the folder name is already
        /// fixed when the directory is created.
        /// </summary>
        public TestFolder() => Directory.CreateDirectory(Path);

        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) makes each instance's folder unique, so
        /// tests running side by side never share files.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "redaction-tests-" + Guid.NewGuid().ToString("N"));

        public string File(string name) => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// One page per size, each filled with the colour ("0 g", "1 0 0 rg") and carrying the
        /// extra content given.
        /// </summary>
        public string Pdf(string name, (double Width, double Height)[] pages, string fill = "0 g", string extraContent = "", Action<PdfDocument>? change = null)
        {
            var document = new PdfDocument();
            foreach (var (width, height) in pages)
            {
                var page = document.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(height);
                var content = new PdfDictionary(document);
                // The stream saves the graphics state, fills a rectangle covering the whole page
                // with the fill operator, restores the state, then appends the extra content on
                // its own line; Invariant keeps a width of 595.5 as "595.5" under any culture.
                content.CreateStream(Encoding.Latin1.GetBytes(FormattableString.Invariant($"q {fill} 0 0 {width} {height} re f Q\n{extraContent}")));
                // Registering the stream as an indirect object lets the page refer to it by
                // reference.
                document.Internals.AddObject(content);
                page.Elements["/Contents"] = content.Reference;
            }

            // Runs after every page is built and before saving, so changes reach the written file.
            change?.Invoke(document);
            var path = File(name);
            document.Save(path);
            return path;
        }

        /// <summary>
        /// A PDF written object by object: object 1 is the catalog, the trailer gets the extra
        /// entries given (an /Info reference, say).
        /// </summary>
        public string RawPdf(string name, string trailer, params string[] objects)
        {
            var body = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                // Character counts equal byte offsets only because Latin1 writes each character as
                // one byte, so objects must hold Latin1 characters only.
                offsets.Add(body.Length);
                body.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = body.Length;
            // Entry 0 heads the free list with generation 65535; every entry must be exactly 20
            // bytes, hence the two-byte \r\n ending, e.g. an object at offset 9 gives "0000000009
            // 00000 n\r\n".
            body.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f\r\n");
            foreach (var offset in offsets)
                body.Append($"{offset:D10} 00000 n\r\n");
            // /Size counts the free entry too, so three objects give /Size 4; startxref holds the
            // offset of the "xref" keyword, and the extra trailer text lands right after /Root.
            body.Append($"trailer\n<</Size {objects.Length + 1}/Root 1 0 R{trailer}>>\nstartxref\n{xref}\n%%EOF\n");
            var path = File(name);
            System.IO.File.WriteAllBytes(path, Encoding.Latin1.GetBytes(body.ToString()));
            return path;
        }

        /// <summary>
        /// /Length counts only the data bytes, not the newline before "endstream".
        /// </summary>
        public static string Stream(string dictionary, string data) => $"<<{dictionary}/Length {Encoding.Latin1.GetByteCount(data)}>>\nstream\n{data}\nendstream";

        public static string FlateStream(string data)
        {
            using var compressed = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable, and the inner using disposes the zlib
            // stream first so its final block is flushed before ToArray reads it.
            using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true))
                zlib.Write(Encoding.Latin1.GetBytes(data));
            // Latin1 maps each byte to one character and back, so the compressed bytes survive the
            // trip through RawPdf unchanged.
            return Stream("/Filter/FlateDecode", Encoding.Latin1.GetString(compressed.ToArray()));
        }

        public void Dispose()
        {
            try
            {
                // An IOException here leaves the folder behind instead of failing Dispose.
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The host's part: the documents of one process and the usage it is told of.
    /// </summary>
    internal sealed class TestProcess : CECommon.Interfaces.IDocumentProcess, CECommon.Interfaces.ISelectedWorkflow
    {
        public TestProcess(params CECommon.WorkflowDocument[] documents) => Documents = documents.ToList();

        public List<CECommon.WorkflowDocument> Documents { get; }

        /// <summary>
        /// Each UpdateAnonLicense call appends one pair, in call order.
        /// </summary>
        public List<(int Anonymized, int Pages)> Usage { get; } = new();

        public bool IgnoreErrorDocuments { get; set; }

        public CECommon.Interfaces.ISelectedWorkflow? ISelectedWorkflow => this;

        public IEnumerable<CECommon.WorkflowDocument> CurrentExportDocuments => Documents;

        public IEnumerable<CECommon.WorkflowDocument> AllExportDocuments => Documents;

        public void UpdateAnonLicense(int anonymized, int pages) => Usage.Add((anonymized, pages));

        public static CECommon.WorkflowDocument Document(string file, params CECommon.Structures.OcrLine[] zones)
            => new CECommon.WorkflowDocument
            {
                StoredName = System.IO.Path.GetFileName(file),
                UserFileName = System.IO.Path.GetFileName(file),
                Media = [new CECommon.Medium { FileName = file }],
                ExtractionResults = new CECommon.ExtractionResults
                {
                    Results = [new CECommon.ExtractionResult
                    {
                        // Every line becomes one alternative of a single result, all with the same
                        // description value; no lines give an empty list.
                        Alternatives = zones.Select(p => new CECommon.ExtractionAlternative { Line = p, DescriptionValue = "5.1.2e" }).ToList()
                    }]
                }
            };
    }

    internal static class Private
    {
        public static object? Call(object target, string name, params object?[] arguments)
            => Method(target.GetType(), name, arguments).Invoke(target, arguments);

        public static object? CallStatic(Type type, string name, params object?[] arguments)
            => Method(type, name, arguments).Invoke(null, arguments);

        /// <summary>
        /// A non-null argument must be an instance of its parameter type, while null matches any
        /// type; more than one matching overload makes SingleOrDefault throw, and none gives
        /// MissingMethodException.
        /// </summary>
        private static MethodInfo Method(Type type, string name, object?[] arguments)
            => type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                   .SingleOrDefault(p => p.Name == name && p.GetParameters().Length == arguments.Length
                                         && p.GetParameters().Zip(arguments).All(q => q.Second == null || q.First.ParameterType.IsInstanceOfType(q.Second)))
               ?? throw new MissingMethodException(type.Name, name);

        /// <summary>
        /// The live child processes of this process, read from /proc.
        /// </summary>
        public static List<int> ChildProcesses()
        {
            var self = Environment.ProcessId.ToString();
            var children = new List<int>();
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                try
                {
                    var stat = System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "stat"));
                    // A stat line reads like "1234 (my proc) S 100 ...": the name in parentheses
                    // may hold spaces, so parsing starts two characters past the last ')', giving
                    // fields[0] "S" as state and fields[1] "100" as parent id.
                    var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                    // Zombie children are skipped, and entries that vanish or lack a stat file
                    // fall into the catch below.
                    if (fields[1] == self && fields[0] != "Z")
                        children.Add(int.Parse(System.IO.Path.GetFileName(directory)));
                }
                catch (Exception exception) when (exception is IOException or FormatException or UnauthorizedAccessException)
                {
                }
            }

            return children;
        }
    }
}
