// Shared by the stand-ins for ABBYY FineReader Engine, Aspose.PDF and Foxit PDF SDK (stubs/):
// XMP packets, saving a PDFsharp document with the Info and XMP that the caller set, and the
// tokenizer for page content streams. Not part of any of those products.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace PdfStubSupport
{
    /// <summary>
    /// The XMP properties of a document, keyed "prefix:name", in the order they were read or set.
    /// </summary>
    internal sealed class XmpPacket
    {
        private const string RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private static readonly Dictionary<string, string> StandardNamespaces = new()
        {
            ["dc"] = "http://purl.org/dc/elements/1.1/",
            ["xmp"] = "http://ns.adobe.com/xap/1.0/",
            ["pdf"] = "http://ns.adobe.com/pdf/1.3/",
            ["xmpMM"] = "http://ns.adobe.com/xap/1.0/mm/"
        };

        private readonly List<KeyValuePair<string, string>> _values = new();
        private readonly Dictionary<string, string> _namespaces = new(StandardNamespaces);

        public IEnumerable<string> Keys => _values.Select(p => p.Key).ToList();

        public bool IsEmpty => _values.Count == 0;

        public static XmpPacket Read(PdfDocument document)
        {
            var packet = new XmpPacket();
            var stream = document.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream;
            if (stream == null)
                return packet;

            var text = Encoding.UTF8.GetString(stream.UnfilteredValue).Trim('\uFEFF', '\0', ' ', '\r', '\n');
            XDocument xml;
            try
            {
                xml = XDocument.Parse(text);
            }
            catch (System.Xml.XmlException)
            {
                return packet;
            }

            foreach (var description in xml.Descendants(XName.Get("Description", RdfNamespace)))
            {
                foreach (var attribute in description.Attributes().Where(p => !p.IsNamespaceDeclaration && p.Name.NamespaceName != RdfNamespace && p.Name.NamespaceName.Length > 0))
                    packet.Add(description, attribute.Name, attribute.Value);

                foreach (var element in description.Elements())
                {
                    var items = element.Descendants(XName.Get("li", RdfNamespace)).Select(p => p.Value).ToList();
                    packet.Add(description, element.Name, items.Count > 0 ? string.Join("; ", items) : element.Value);
                }
            }

            return packet;
        }

        public bool HasPrefix(string prefix) => _namespaces.ContainsKey(prefix);

        public void RegisterNamespace(string prefix, string namespaceUri) => _namespaces[prefix] = namespaceUri;

        public string? Get(string key) => _values.FirstOrDefault(p => p.Key == key).Value;

        /// <summary>
        /// Throws when the key's prefix has no namespace.
        /// </summary>
        public void Set(string key, string value)
        {
            var prefix = key.Split(':')[0];
            if (!key.Contains(':') || !_namespaces.ContainsKey(prefix))
                throw new ArgumentException("No XMP namespace is registered for '" + key + "'.");

            var index = _values.FindIndex(p => p.Key == key);
            if (index >= 0)
                _values[index] = new(key, value);
            else
                _values.Add(new(key, value));
        }

        public bool Remove(string key) => _values.RemoveAll(p => p.Key == key) > 0;

        public void Clear() => _values.Clear();

        public byte[] ToBytes()
        {
            var builder = new StringBuilder();
            builder.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
            builder.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"").Append(RdfNamespace).Append("\">\n");
            foreach (var group in _values.GroupBy(p => p.Key.Split(':')[0]))
            {
                builder.Append("<rdf:Description rdf:about=\"\" xmlns:").Append(group.Key).Append("=\"")
                    .Append(SecurityElement.Escape(_namespaces[group.Key])).Append("\">\n");
                foreach (var (key, value) in group)
                {
                    var escaped = SecurityElement.Escape(value);
                    builder.Append('<').Append(key).Append('>');
                    if (key is "dc:title" or "dc:description")
                        builder.Append("<rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(escaped).Append("</rdf:li></rdf:Alt>");
                    else if (key == "dc:creator")
                        builder.Append("<rdf:Seq><rdf:li>").Append(escaped).Append("</rdf:li></rdf:Seq>");
                    else
                        builder.Append(escaped);
                    builder.Append("</").Append(key).Append(">\n");
                }

                builder.Append("</rdf:Description>\n");
            }

            builder.Append("</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");
            return new UTF8Encoding(false).GetBytes(builder.ToString());
        }

        private void Add(XElement scope, XName name, string value)
        {
            var prefix = _namespaces.FirstOrDefault(p => p.Value == name.NamespaceName).Key
                ?? scope.GetPrefixOfNamespace(name.Namespace)
                ?? "ns" + _namespaces.Count;
            _namespaces.TryAdd(prefix, name.NamespaceName);
            Set(prefix + ":" + name.LocalName, value);
        }
    }

    internal static class PdfSaver
    {
        /// <summary>
        /// PDFsharp writes an Info dictionary and an XMP packet of its own on every save. This
        /// saves the document and then appends an incremental update that puts back the Info
        /// entries the document held before saving and the given XMP packet.
        /// </summary>
        public static void Save(PdfDocument document, string path, XmpPacket xmp)
        {
            var info = string.Concat(document.Info.Elements.Select(p => p.Key + " " + ToPdf(p.Value)));
            using var stream = new MemoryStream();
            document.Save(stream, false);
            var bytes = stream.ToArray();
            var text = Encoding.Latin1.GetString(bytes);
            var trailer = text[text.LastIndexOf("trailer", StringComparison.Ordinal)..];
            var size = Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value;
            var root = Regex.Match(trailer, @"/Root\s+(\d+)\s+0\s+R").Groups[1].Value;
            var infoNumber = Regex.Match(trailer, @"/Info\s+(\d+)\s+0\s+R").Groups[1].Value;
            var id = Regex.Match(trailer, @"/ID\s*\[[^\]]*\]").Value;
            var previous = Regex.Match(trailer, @"startxref\s+(\d+)").Groups[1].Value;
            var catalog = Regex.Match(text, $@"(?<!\d){root}\s+0\s+obj(.*?)endobj", RegexOptions.Singleline).Groups[1].Value;
            var metadataNumber = Regex.Match(catalog, @"/Metadata\s+(\d+)\s+0\s+R").Groups[1].Value;
            if (root.Length == 0 || infoNumber.Length == 0 || metadataNumber.Length == 0)
                throw new InvalidOperationException("The saved PDF has no Info dictionary or XMP packet to replace.");

            using var output = new MemoryStream();
            output.Write(bytes);
            var xmpBytes = xmp.ToBytes();
            var infoOffset = Append(output, $"\n{infoNumber} 0 obj\n<<{info}>>\nendobj\n");
            var metadataOffset = Append(output, $"{metadataNumber} 0 obj\n<</Type/Metadata/Subtype/XML/Length {xmpBytes.Length}>>\nstream\n");
            output.Write(xmpBytes);
            Append(output, "\nendstream\nendobj\n");
            var xrefOffset = Append(output,
                $"xref\n0 1\n0000000000 65535 f\r\n{infoNumber} 1\n{infoOffset + 1:D10} 00000 n\r\n{metadataNumber} 1\n{metadataOffset:D10} 00000 n\r\n");
            Append(output, $"trailer\n<</Size {size}/Root {root} 0 R/Info {infoNumber} 0 R/Prev {previous}{id}>>\nstartxref\n");
            Append(output, $"{xrefOffset}\n%%EOF\n");
            File.WriteAllBytes(path, output.ToArray());
        }

        public static string ToPdf(PdfItem item) => item switch
        {
            PdfDate date => EncodeText("D:" + date.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),
            PdfString value => EncodeText(value.Value),
            PdfReference reference => ToPdf(reference.Value),
            _ => item.ToString() ?? "null"
        };

        public static string EncodeText(string value)
        {
            if (value.All(p => p >= 32 && p < 127))
                return "(" + value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";

            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(value)) + ">";
        }

        private static long Append(Stream stream, string text)
        {
            var offset = stream.Position;
            stream.Write(Encoding.Latin1.GetBytes(text));
            return offset;
        }
    }

    internal static class PdfArrays
    {
        /// <summary>
        /// Removes every entry of the array that is, or refers to, the dictionary.
        /// </summary>
        public static void RemoveDictionary(PdfArray? array, PdfDictionary dictionary)
        {
            for (var i = array?.Elements.Count - 1 ?? -1; i >= 0; i--)
            {
                if (ReferenceEquals(array!.Elements.GetDictionary(i), dictionary))
                    array.Elements.RemoveAt(i);
            }
        }
    }

    internal sealed record PdfNameToken(string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// One content stream operation: its operands, its operator and the bytes it was read from.
    /// </summary>
    internal sealed class ContentOperation
    {
        public List<object?> Operands { get; } = new();

        public string Operator { get; set; } = string.Empty;

        public string Raw { get; set; } = string.Empty;

        public double Number(int index) => Operands[index] is double value ? value : 0d;

        public string Name(int index) => Operands.Count > index && Operands[index] is PdfNameToken name ? name.Name : string.Empty;
    }

    /// <summary>
    /// Tokenizes page content. Text is Latin-1, so every character is one byte of the stream.
    /// Operands are double, PdfNameToken, byte[] (strings), List (arrays), Dictionary, bool or null.
    /// </summary>
    internal static class ContentParser
    {
        public static string ReadContent(PdfPage page)
        {
            var builder = new StringBuilder();
            var contents = page.Elements.GetValue("/Contents");
            var items = contents is PdfArray array ? array.Elements.ToList() : new List<PdfItem> { contents };
            foreach (var item in items)
            {
                var dictionary = item is PdfReference reference ? reference.Value as PdfDictionary : item as PdfDictionary;
                if (dictionary?.Stream != null)
                    builder.Append(Encoding.Latin1.GetString(dictionary.Stream.UnfilteredValue)).Append('\n');
            }

            return builder.ToString();
        }

        public static void WriteContent(PdfPage page, string content)
        {
            var stream = new PdfDictionary(page.Owner);
            stream.CreateStream(Encoding.Latin1.GetBytes(content));
            page.Owner.Internals.AddObject(stream);
            page.Elements["/Contents"] = stream.Reference;
        }

        public static List<ContentOperation> Parse(string text)
        {
            var operations = new List<ContentOperation>();
            var operation = new ContentOperation();
            var start = -1;
            var position = 0;
            while (true)
            {
                SkipWhiteSpace(text, ref position);
                if (position >= text.Length)
                    break;

                if (start < 0)
                    start = position;

                if (IsOperatorStart(text[position]))
                {
                    var end = position;
                    while (end < text.Length && !IsDelimiter(text[end]) && !char.IsWhiteSpace(text[end]))
                        end++;

                    var keyword = text[position..end];
                    position = end;
                    if (keyword is "true" or "false" or "null")
                    {
                        operation.Operands.Add(keyword == "null" ? null : keyword == "true");
                        continue;
                    }

                    if (keyword == "BI")
                    {
                        var imageEnd = Regex.Match(text[position..], @"\sEI(?=\s|$)");
                        position = imageEnd.Success ? position + imageEnd.Index + imageEnd.Length : text.Length;
                    }

                    operation.Operator = keyword;
                    operation.Raw = text[start..position];
                    operations.Add(operation);
                    operation = new ContentOperation();
                    start = -1;
                    continue;
                }

                operation.Operands.Add(ReadObject(text, ref position));
            }

            return operations;
        }

        public static string Serialize(object? value) => value switch
        {
            null => "null",
            bool flag => flag ? "true" : "false",
            double number => number.ToString("0.####", CultureInfo.InvariantCulture),
            PdfNameToken name => name.Name,
            byte[] bytes => "<" + Convert.ToHexString(bytes) + ">",
            List<object?> array => "[" + string.Join(" ", array.Select(Serialize)) + "]",
            Dictionary<string, object?> dictionary => "<<" + string.Concat(dictionary.Select(p => p.Key + " " + Serialize(p.Value) + " ")) + ">>",
            _ => value.ToString() ?? "null"
        };

        public static string Serialize(ContentOperation operation)
            => string.Join(" ", operation.Operands.Select(Serialize).Append(operation.Operator));

        private static object? ReadObject(string text, ref int position)
        {
            var c = text[position];
            if (c == '/')
            {
                var end = position + 1;
                while (end < text.Length && !IsDelimiter(text[end]) && !char.IsWhiteSpace(text[end]))
                    end++;

                var name = new PdfNameToken(text[position..end]);
                position = end;
                return name;
            }

            if (c == '(')
                return ReadLiteralString(text, ref position);

            if (c == '<' && position + 1 < text.Length && text[position + 1] == '<')
            {
                position += 2;
                var dictionary = new Dictionary<string, object?>();
                while (true)
                {
                    SkipWhiteSpace(text, ref position);
                    if (position >= text.Length || text[position] == '>')
                    {
                        position = Math.Min(text.Length, position + 2);
                        return dictionary;
                    }

                    var key = ReadObject(text, ref position)?.ToString() ?? string.Empty;
                    SkipWhiteSpace(text, ref position);
                    dictionary[key] = ReadObject(text, ref position);
                }
            }

            if (c == '<')
            {
                var end = text.IndexOf('>', position);
                end = end < 0 ? text.Length : end;
                var hex = Regex.Replace(text[(position + 1)..end], @"\s", string.Empty);
                position = Math.Min(text.Length, end + 1);
                return Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0");
            }

            if (c == '[')
            {
                position++;
                var array = new List<object?>();
                while (true)
                {
                    SkipWhiteSpace(text, ref position);
                    if (position >= text.Length || text[position] == ']')
                    {
                        position++;
                        return array;
                    }

                    array.Add(ReadObject(text, ref position));
                }
            }

            var numberEnd = position;
            while (numberEnd < text.Length && (char.IsDigit(text[numberEnd]) || text[numberEnd] is '.' or '-' or '+'))
                numberEnd++;

            if (numberEnd == position)
            {
                var keywordEnd = position + 1;
                while (keywordEnd < text.Length && !IsDelimiter(text[keywordEnd]) && !char.IsWhiteSpace(text[keywordEnd]))
                    keywordEnd++;

                var keyword = text[position..keywordEnd];
                position = keywordEnd;
                return keyword switch { "true" => true, "false" => false, _ => null };
            }

            double.TryParse(text[position..numberEnd], NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
            position = numberEnd;
            return number;
        }

        private static byte[] ReadLiteralString(string text, ref int position)
        {
            var bytes = new List<byte>();
            var depth = 0;
            position++;
            while (position < text.Length)
            {
                var c = text[position++];
                if (c == '\\' && position < text.Length)
                {
                    var escaped = text[position++];
                    if (escaped is >= '0' and <= '7')
                    {
                        var octal = escaped - '0';
                        for (var i = 0; i < 2 && position < text.Length && text[position] is >= '0' and <= '7'; i++)
                            octal = octal * 8 + (text[position++] - '0');
                        bytes.Add((byte)octal);
                    }
                    else if (escaped is not ('\r' or '\n'))
                    {
                        bytes.Add((byte)(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => escaped }));
                    }

                    continue;
                }

                if (c == '(')
                    depth++;
                else if (c == ')' && depth-- == 0)
                    break;

                bytes.Add((byte)c);
            }

            return bytes.ToArray();
        }

        private static void SkipWhiteSpace(string text, ref int position)
        {
            while (position < text.Length)
            {
                if (text[position] == '%')
                {
                    while (position < text.Length && text[position] is not ('\r' or '\n'))
                        position++;
                }
                else if (char.IsWhiteSpace(text[position]) || text[position] == '\0')
                {
                    position++;
                }
                else
                {
                    break;
                }
            }
        }

        private static bool IsOperatorStart(char c) => char.IsLetter(c) || c is '\'' or '"' or '*';

        private static bool IsDelimiter(char c) => c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';
    }

    /// <summary>
    /// An affine matrix [a b c d e f] as PDF writes it.
    /// </summary>
    internal readonly record struct PdfMatrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly PdfMatrix Identity = new(1, 0, 0, 1, 0, 0);

        public static PdfMatrix FromOperands(ContentOperation operation, int start = 0)
            => new(operation.Number(start), operation.Number(start + 1), operation.Number(start + 2),
                operation.Number(start + 3), operation.Number(start + 4), operation.Number(start + 5));

        /// <summary>
        /// A form's /Matrix; identity when it has none.
        /// </summary>
        public static PdfMatrix FromArray(PdfArray? values)
            => values is { Elements.Count: 6 }
                ? new(values.Elements.GetReal(0), values.Elements.GetReal(1), values.Elements.GetReal(2),
                    values.Elements.GetReal(3), values.Elements.GetReal(4), values.Elements.GetReal(5))
                : Identity;

        /// <summary>
        /// This matrix applied first, then <paramref name="other"/>.
        /// </summary>
        public PdfMatrix Then(PdfMatrix other)
            => new(A * other.A + B * other.C, A * other.B + B * other.D,
                C * other.A + D * other.C, C * other.B + D * other.D,
                E * other.A + F * other.C + other.E, E * other.B + F * other.D + other.F);

        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

        /// <summary>
        /// The bounding box (left, bottom, right, top) of a rectangle after this matrix.
        /// </summary>
        public (double Left, double Bottom, double Right, double Top) Bounds(double left, double bottom, double right, double top)
        {
            var corners = new[] { Apply(left, bottom), Apply(left, top), Apply(right, bottom), Apply(right, top) };
            return (corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
        }
    }

    internal static class StandardFonts
    {
        /// <summary>
        /// How far Helvetica reaches above and below the baseline, in thousandths of the font size.
        /// </summary>
        public const double HelveticaAscent = 718;

        public const double HelveticaDescent = -207;

        /// <summary>
        /// Helvetica advance widths, in thousandths of the font size, for the codes 32 to 126.
        /// </summary>
        private static readonly int[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        public static double HelveticaWidth(byte code) => code is >= 32 and <= 126 ? HelveticaWidths[code - 32] : 556;
    }
}
