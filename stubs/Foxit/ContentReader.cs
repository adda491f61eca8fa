// Stand-in for the Foxit PDF SDK (stubs/Foxit): reads page content operations into graphics
// objects, following the graphics and text state.
using System.Text;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using PdfSharp.Pdf;
using PdfStubSupport;

namespace foxit.pdf
{
    internal sealed class ContentReader
    {
        private readonly PDFPage _page;
        private readonly Stack<State> _states = new();
        private readonly Stack<(string Tag, PDFDictionary? Properties)> _markedContent = new();
        private readonly List<ContentOperation> _path = new();
        private readonly List<(double X, double Y)> _points = new();
        private State _state = new();
        private PdfMatrix _textMatrix = PdfMatrix.Identity;
        private PdfMatrix _lineMatrix = PdfMatrix.Identity;

        public ContentReader(PDFPage page) => _page = page;

        public void Read(List<ContentOperation> operations, PdfDictionary resources)
        {
            foreach (var operation in operations)
            {
                // Only the operators below are read. Shading (sh), inline images and colour
                // operators are skipped, so no shading object or inline image object ever results,
                // unlike Foxit, which gives graphics objects for both.
                switch (operation.Operator)
                {
                    case "q":
                        _states.Push(_state with { });
                        break;
                    case "Q" when _states.Count > 0:
                        _state = _states.Pop();
                        break;
                    case "cm":
                        _state = _state with { Ctm = PdfMatrix.FromOperands(operation).Then(_state.Ctm) };
                        break;
                    case "BDC":
                        _markedContent.Push((operation.Name(0), operation.Operands.Count > 1 && operation.Operands[1] is Dictionary<string, object?> properties ? new PDFDictionary(properties) : null));
                        break;
                    case "BMC":
                        _markedContent.Push((operation.Name(0), null));
                        break;
                    case "EMC" when _markedContent.Count > 0:
                        _markedContent.Pop();
                        break;
                    case "BT":
                        _textMatrix = _lineMatrix = PdfMatrix.Identity;
                        break;
                    case "Tf":
                        _state = _state with { Font = FontMetrics.Read(resources, operation.Name(0)), FontSize = operation.Number(1) };
                        break;
                    case "Tc":
                        _state = _state with { CharSpacing = operation.Number(0) };
                        break;
                    case "Tw":
                        _state = _state with { WordSpacing = operation.Number(0) };
                        break;
                    case "Tz":
                        _state = _state with { Scale = operation.Number(0) / 100 };
                        break;
                    case "TL":
                        _state = _state with { Leading = operation.Number(0) };
                        break;
                    case "Ts":
                        _state = _state with { Rise = operation.Number(0) };
                        break;
                    case "Td":
                        MoveLine(operation.Number(0), operation.Number(1));
                        break;
                    case "TD":
                        _state = _state with { Leading = -operation.Number(1) };
                        MoveLine(operation.Number(0), operation.Number(1));
                        break;
                    case "Tm":
                        _textMatrix = _lineMatrix = PdfMatrix.FromOperands(operation);
                        break;
                    case "T*":
                        MoveLine(0, -_state.Leading);
                        break;
                    case "Tj":
                        ShowText(operation, new List<object?> { operation.Operands.LastOrDefault() });
                        break;
                    case "TJ":
                        ShowText(operation, operation.Operands.LastOrDefault() as List<object?> ?? new List<object?>());
                        break;
                    case "'":
                        MoveLine(0, -_state.Leading);
                        ShowText(operation, new List<object?> { operation.Operands.LastOrDefault() });
                        break;
                    case "\"":
                        _state = _state with { WordSpacing = operation.Number(0), CharSpacing = operation.Number(1) };
                        MoveLine(0, -_state.Leading);
                        ShowText(operation, new List<object?> { operation.Operands.LastOrDefault() });
                        break;
                    case "m" or "l" or "c" or "v" or "y" or "h" or "re" or "W" or "W*":
                        AddPathOperation(operation);
                        break;
                    case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*":
                        _path.Add(operation);
                        AddObject(new GraphicsObject(GraphicsObject.Type.e_Path), _path, BoundsOf(_points));
                        _path.Clear();
                        _points.Clear();
                        break;
                    case "n":
                        _path.Clear();
                        _points.Clear();
                        break;
                    case "Do":
                        AddXObject(operation, resources);
                        break;
                }
            }
        }

        private void AddPathOperation(ContentOperation operation)
        {
            _path.Add(operation);
            var numbers = operation.Operands.OfType<double>().ToList();
            if (operation.Operator == "re" && numbers.Count == 4)
            {
                _points.Add(_state.Ctm.Apply(numbers[0], numbers[1]));
                _points.Add(_state.Ctm.Apply(numbers[0] + numbers[2], numbers[1] + numbers[3]));
                _points.Add(_state.Ctm.Apply(numbers[0], numbers[1] + numbers[3]));
                _points.Add(_state.Ctm.Apply(numbers[0] + numbers[2], numbers[1]));
                return;
            }

            for (var i = 0; i + 1 < numbers.Count; i += 2)
                _points.Add(_state.Ctm.Apply(numbers[i], numbers[i + 1]));
        }

        private void AddXObject(ContentOperation operation, PdfDictionary resources)
        {
            var xObject = resources.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(operation.Name(0));
            if (xObject?.Elements.GetName("/Subtype") == "/Form")
            {
                var box = xObject.Elements.GetRectangle("/BBox");
                var matrix = PdfMatrix.FromArray(xObject.Elements.GetArray("/Matrix"));
                // Only the resource name and the box from /BBox are kept. The form's own content
                // is not read, unlike Foxit, whose form object holds the parsed objects of the
                // form.
                AddObject(new FormXObject(operation.Name(0)), new List<ContentOperation> { operation },
                    matrix.Then(_state.Ctm).Bounds(box.X1, box.Y1, box.X2, box.Y2));
            }
            else if (xObject?.Elements.GetName("/Subtype") == "/Image")
            {
                AddObject(new GraphicsObject(GraphicsObject.Type.e_Image), new List<ContentOperation> { operation },
                    _state.Ctm.Bounds(0, 0, 1, 1));
            }
        }

        /// <summary>
        /// The text's box runs from the font's descent to its ascent over the advance of its
        /// glyphs, in text space, and is then placed by the text matrix and the CTM.
        /// </summary>
        private void ShowText(ContentOperation operation, List<object?> items)
        {
            var font = _state.Font ?? FontMetrics.Helvetica;
            var size = _state.FontSize;
            var text = new StringBuilder();
            var start = _textMatrix;
            var advance = 0d;
            foreach (var item in items)
            {
                if (item is double adjustment)
                {
                    advance -= adjustment / 1000 * size * _state.Scale;
                    continue;
                }

                if (item is not byte[] codes)
                    continue;

                foreach (var code in codes)
                {
                    // Each byte is taken as one code and as its own character, without the font's
                    // encoding or ToUnicode map that Foxit uses to get text, and multi-byte codes
                    // of composite fonts are not joined.
                    advance += (font.Width(code) / 1000 * size + _state.CharSpacing + (code == 32 ? _state.WordSpacing : 0)) * _state.Scale;
                    text.Append((char)code);
                }
            }

            _textMatrix = new PdfMatrix(1, 0, 0, 1, advance, 0).Then(_textMatrix);
            var bounds = start.Then(_state.Ctm).Bounds(0, font.Descent / 1000 * size + _state.Rise, advance, font.Ascent / 1000 * size + _state.Rise);
            AddObject(new TextObject { Text = text.ToString() }, new List<ContentOperation> { operation }, bounds);
        }

        private void MoveLine(double x, double y)
        {
            _lineMatrix = new PdfMatrix(1, 0, 0, 1, x, y).Then(_lineMatrix);
            _textMatrix = _lineMatrix;
        }

        private void AddObject(GraphicsObject graphicsObject, List<ContentOperation> operations, (double, double, double, double) bounds)
        {
            graphicsObject.Operations.AddRange(operations);
            graphicsObject.Bounds = bounds;
            foreach (var (tag, properties) in _markedContent.Reverse())
                graphicsObject.MarkedContent.Items.Add((tag, properties, false));
            _page.AddParsedObject(graphicsObject);
        }

        private static (double, double, double, double) BoundsOf(List<(double X, double Y)> points)
            => points.Count == 0 ? (0, 0, 0, 0) : (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

        private sealed record State
        {
            public PdfMatrix Ctm { get; init; } = PdfMatrix.Identity;

            public FontMetrics? Font { get; init; }

            public double FontSize { get; init; }

            public double CharSpacing { get; init; }

            public double WordSpacing { get; init; }

            public double Scale { get; init; } = 1;

            public double Leading { get; init; }

            public double Rise { get; init; }
        }
    }

    /// <summary>
    /// Glyph widths and vertical extent of a simple font, from its /Widths and font descriptor,
    /// or Helvetica's for a standard font without them.
    /// </summary>
    internal sealed class FontMetrics
    {
        public static readonly FontMetrics Helvetica = new(null, 0, StandardFonts.HelveticaAscent, StandardFonts.HelveticaDescent);

        private readonly PdfArray? _widths;
        private readonly int _firstChar;

        private FontMetrics(PdfArray? widths, int firstChar, double ascent, double descent)
        {
            _widths = widths;
            _firstChar = firstChar;
            Ascent = ascent;
            Descent = descent;
        }

        public double Ascent { get; }

        public double Descent { get; }

        public static FontMetrics Read(PdfDictionary resources, string name)
        {
            var font = resources.Elements.GetDictionary("/Font")?.Elements.GetDictionary(name);
            var descriptor = font?.Elements.GetDictionary("/FontDescriptor");
            return new FontMetrics(font?.Elements.GetArray("/Widths"), font?.Elements.GetInteger("/FirstChar") ?? 0,
                descriptor?.Elements.GetReal("/Ascent") is > 0 and var ascent ? ascent : Helvetica.Ascent,
                descriptor?.Elements.GetReal("/Descent") is < 0 and var descent ? descent : Helvetica.Descent);
        }

        public double Width(byte code)
        {
            var index = code - _firstChar;
            return _widths != null && index >= 0 && index < _widths.Elements.Count
                ? _widths.Elements.GetReal(index)
                : StandardFonts.HelveticaWidth(code);
        }
    }
}
