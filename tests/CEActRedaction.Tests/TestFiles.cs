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
        public TestFolder() => Directory.CreateDirectory(Path);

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
                content.CreateStream(Encoding.Latin1.GetBytes(FormattableString.Invariant($"q {fill} 0 0 {width} {height} re f Q\n{extraContent}")));
                document.Internals.AddObject(content);
                page.Elements["/Contents"] = content.Reference;
            }

            change?.Invoke(document);
            var path = File(name);
            document.Save(path);
            return path;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }

    internal static class Private
    {
        public static object? Call(object target, string name, params object?[] arguments)
            => Method(target.GetType(), name).Invoke(target, arguments);

        public static object? CallStatic(Type type, string name, params object?[] arguments)
            => Method(type, name).Invoke(null, arguments);

        private static MethodInfo Method(Type type, string name)
            => type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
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
                    var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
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
