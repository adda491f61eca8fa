// Stand-in for the Foxit PDF SDK (stubs/Foxit): graphics objects of a parsed page, their marked
// content and text objects written in Helvetica.
using System.Globalization;
using System.Text;
using foxit.common.fxcrt;
using foxit.pdf.objects;
using PdfStubSupport;

namespace foxit.pdf.graphics
{
    public class GraphicsObject : IDisposable
    {
        public enum Type
        {
            e_All = 0,
            e_Text = 1,
            e_Path = 2,
            e_Image = 3,
            e_Shading = 4,
            e_FormXObject = 5
        }

        internal GraphicsObject(Type kind) => Kind = kind;

        internal Type Kind { get; }

        internal long Position { get; set; }

        /// <summary>
        /// The operations read from the page; empty for an object made in code.
        /// </summary>
        internal List<ContentOperation> Operations { get; } = new();

        internal MarkedContent MarkedContent { get; } = new MarkedContent();

        internal PdfMatrix Matrix { get; set; } = PdfMatrix.Identity;

        internal (double Left, double Bottom, double Right, double Top) Bounds { get; set; }

        public virtual RectF GetRect()
        {
            var (left, bottom, right, top) = Bounds;
            return new RectF((float)left, (float)bottom, (float)right, (float)top);
        }

        public TextObject? GetTextObject() => this as TextObject;

        public FormXObject? GetFormXObject() => this as FormXObject;

        public MarkedContent GetMarkedContent() => MarkedContent;

        public bool Transform(Matrix2D matrix, bool needTransformClipPath)
        {
            // Only records the matrix, which is used just by a text object made in code, in
            // GetRect and Write. Objects read from a page keep their bounds and content, and
            // needTransformClipPath is ignored, unlike Foxit, which moves the object itself.
            Matrix = Matrix.Then(new PdfMatrix(matrix.a, matrix.b, matrix.c, matrix.d, matrix.e, matrix.f));
            return true;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The content of an object made in code, without its marked content.
        /// </summary>
        internal virtual string Write(PDFPage page) => string.Empty;
    }

    public class FormXObject : GraphicsObject
    {
        internal FormXObject(string resourceName)
            : base(Type.e_FormXObject)
            => ResourceName = resourceName;

        internal string ResourceName { get; }

        internal override string Write(PDFPage page) => "q " + ResourceName + " Do Q";
    }

    public class TextState : IDisposable
    {
        public enum Mode
        {
            e_ModeFill = 0
        }

        public float font_size;
        public common.Font font = null!;
        public Mode textmode;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A run of text. Read from a page it carries the text space of its operation; made in code
    /// it is written in Helvetica with WinAnsi codes.
    /// </summary>
    public class TextObject : GraphicsObject
    {
        private uint _fillColor = 0xFF000000;
        private float _fontSize;
        private byte[] _codes = Array.Empty<byte>();

        internal TextObject()
            : base(Type.e_Text)
        {
        }

        internal string Text { get; set; } = string.Empty;

        public static TextObject Create() => new TextObject();

        public void SetFillColor(uint color) => _fillColor = color;

        public void SetTextState(PDFPage page, TextState textState, bool isItalic, int weight)
        {
            // Fonts other than Helvetica are refused, and isItalic, weight, the text mode and the
            // page are ignored, where Foxit accepts any font.
            if (textState.font.Id != common.Font.StandardID.e_StdIDHelvetica)
                throw new NotSupportedException("Only Helvetica is supported.");

            _fontSize = textState.font_size;
        }

        public void SetText(string text)
        {
            Text = text;
            // Characters above 255 become '?', because codes are single bytes written in
            // Helvetica; Foxit keeps Unicode text through the font.
            _codes = text.Select(p => p < 256 ? (byte)p : (byte)'?').ToArray();
        }

        public string GetText() => Text;

        public override RectF GetRect()
        {
            if (Operations.Count > 0)
                return base.GetRect();

            var width = _codes.Sum(StandardFonts.HelveticaWidth) * _fontSize / 1000d;
            var (left, bottom, right, top) = Matrix.Bounds(0, StandardFonts.HelveticaDescent / 1000 * _fontSize, width, StandardFonts.HelveticaAscent / 1000 * _fontSize);
            return new RectF((float)left, (float)bottom, (float)right, (float)top);
        }

        internal override string Write(PDFPage page)
        {
            var font = page.AddHelveticaResource();
            var color = FormattableString.Invariant($"{(_fillColor >> 16 & 0xFF) / 255d:0.###} {(_fillColor >> 8 & 0xFF) / 255d:0.###} {(_fillColor & 0xFF) / 255d:0.###} rg");
            var matrix = string.Join(" ", new[] { Matrix.A, Matrix.B, Matrix.C, Matrix.D, Matrix.E, Matrix.F }.Select(p => p.ToString("0.####", CultureInfo.InvariantCulture)));
            var text = new StringBuilder("(");
            foreach (var code in _codes)
            {
                if (code is (byte)'(' or (byte)')' or (byte)'\\')
                    text.Append('\\');
                text.Append((char)code);
            }

            return FormattableString.Invariant($"q {color} BT {font} {_fontSize:0.###} Tf {matrix} Tm {text}) Tj ET Q");
        }
    }

    /// <summary>
    /// The marked-content sequences an object stands in, outermost first.
    /// </summary>
    public class MarkedContent
    {
        internal List<(string Tag, PDFDictionary? Properties, bool IsAdded)> Items { get; } = new();

        public int GetItemCount() => Items.Count;

        public int GetItemMCID(int index)
            => Items[index].Properties?.Entries.GetValueOrDefault("/MCID") is double mcid ? (int)mcid : -1;

        public PDFDictionary? GetItemPropertyDict(int index) => Items[index].Properties;

        /// <summary>
        /// Adds an innermost item; GenerateContent writes it around the object.
        /// </summary>
        public int AddItem(string tagName, PDFDictionary properties)
        {
            Items.Add(("/" + tagName, properties, true));
            return Items.Count - 1;
        }
    }
}

namespace foxit.pdf.annots
{
    /// <summary>
    /// Only the width is kept. The style, dashes and cloud intensity of Foxit's BorderInfo are
    /// absent, so the border written is always solid.
    /// </summary>
    public class BorderInfo
    {
        public float width = 1f;
    }

    public class Annot : IDisposable
    {
        public enum Type
        {
            e_Square = 5
        }

        [Flags]
        public enum Flag
        {
            e_FlagPrint = 0x4,
            e_FlagLocked = 0x80,
            e_FlagLockedContents = 0x200
        }

        internal Annot(PdfSharp.Pdf.PdfDictionary dictionary) => Dictionary = dictionary;

        internal PdfSharp.Pdf.PdfDictionary Dictionary { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A square annotation. Colours are ARGB; alpha 0 means no colour.
    /// </summary>
    public class Square : Annot
    {
        public Square(Annot annot)
            : base(annot.Dictionary)
        {
        }

        public void SetFlags(int flags) => Dictionary.Elements.SetInteger("/F", flags);

        public void SetFillColor(int color) => SetColor("/IC", color);

        public void SetBorderColor(int color) => SetColor("/C", color);

        public void SetBorderInfo(BorderInfo borderInfo)
        {
            var border = new PdfSharp.Pdf.PdfDictionary(Dictionary.Owner);
            border.Elements.SetReal("/W", borderInfo.width);
            Dictionary.Elements["/BS"] = border;
        }

        /// <summary>
        /// Rebuilds the normal appearance: the rectangle filled and stroked with the colours and
        /// border width set, as a form XObject over the annotation's rectangle.
        /// </summary>
        public bool ResetAppearanceStream()
        {
            var rect = Dictionary.Elements.GetArray("/Rect")!;
            double Get(int index) => rect.Elements.GetReal(index);
            var fill = ColorOperands("/IC");
            var stroke = ColorOperands("/C");
            var width = Dictionary.Elements.GetDictionary("/BS")?.Elements.GetReal("/W") ?? 1d;
            var hasBorder = stroke != null && width > 0;
            var inset = hasBorder ? width / 2 : 0;
            var content = new StringBuilder();
            if (fill != null)
                content.Append(fill).Append(" rg ");
            if (hasBorder)
                content.Append(stroke).Append(" RG ").Append(width.ToString(CultureInfo.InvariantCulture)).Append(" w ");
            content.Append(FormattableString.Invariant($"{Get(0) + inset:0.###} {Get(1) + inset:0.###} {Get(2) - Get(0) - 2 * inset:0.###} {Get(3) - Get(1) - 2 * inset:0.###} re "));
            content.Append(fill != null ? (hasBorder ? "B" : "f") : (hasBorder ? "S" : "n"));

            var form = new PdfSharp.Pdf.PdfDictionary(Dictionary.Owner);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements["/BBox"] = rect.Clone();
            form.Elements["/Resources"] = new PdfSharp.Pdf.PdfDictionary(Dictionary.Owner);
            form.CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
            Dictionary.Owner.Internals.AddObject(form);
            var appearance = new PdfSharp.Pdf.PdfDictionary(Dictionary.Owner);
            appearance.Elements["/N"] = form.Reference;
            Dictionary.Elements["/AP"] = appearance;
            return true;
        }

        private void SetColor(string key, int color)
        {
            if ((uint)color >> 24 == 0)
            {
                Dictionary.Elements.Remove(key);
                return;
            }

            var array = new PdfSharp.Pdf.PdfArray(Dictionary.Owner);
            foreach (var shift in new[] { 16, 8, 0 })
                array.Elements.Add(new PdfSharp.Pdf.PdfReal((color >> shift & 0xFF) / 255d));
            Dictionary.Elements[key] = array;
        }

        private string? ColorOperands(string key)
        {
            var array = Dictionary.Elements.GetArray(key);
            return array == null
                ? null
                : string.Join(" ", array.Elements.Select(p => ((PdfSharp.Pdf.PdfReal)p).Value.ToString("0.###", CultureInfo.InvariantCulture)));
        }
    }
}
