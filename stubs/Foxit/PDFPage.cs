// Stand-in for the Foxit PDF SDK (stubs/Foxit): a page, its graphics objects read from the page
// content, annotations and the content written back.
using System.Text;
using foxit.common.fxcrt;
using foxit.pdf.annots;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfStubSupport;

namespace foxit.pdf
{
    public class PDFPage : IDisposable
    {
        private readonly PDFDoc _document;
        private readonly PdfPage _page;
        private readonly List<GraphicsObject> _objects = new();
        private List<ContentOperation> _operations = new();
        private long _nextPosition = 1;

        internal PDFPage(PDFDoc document, PdfPage page)
        {
            _document = document;
            _page = page;
        }

        public enum BoxType
        {
            e_MediaBox,
            e_CropBox
        }

        public enum ParsingFlags
        {
            e_ParsePageNormal = 0
        }

        /// <summary>
        /// The displayed width: the crop box, else the media box, turned by the page rotation.
        /// </summary>
        public float GetWidth() => GetRotation() is common.Rotation.e_Rotation90 or common.Rotation.e_Rotation270 ? BoxHeight : BoxWidth;

        public float GetHeight() => GetRotation() is common.Rotation.e_Rotation90 or common.Rotation.e_Rotation270 ? BoxWidth : BoxHeight;

        /// <summary>
        /// A box the page does not have comes back as all zeros.
        /// </summary>
        public RectF GetBox(BoxType boxType)
        {
            var box = _page.Elements.GetRectangle(boxType == BoxType.e_CropBox ? "/CropBox" : "/MediaBox");
            return new RectF((float)box.X1, (float)box.Y1, (float)box.X2, (float)box.Y2);
        }

        public common.Rotation GetRotation() => ((_page.Rotate % 360 + 360) % 360) switch
        {
            0 => common.Rotation.e_Rotation0,
            90 => common.Rotation.e_Rotation90,
            180 => common.Rotation.e_Rotation180,
            270 => common.Rotation.e_Rotation270,
            _ => common.Rotation.e_RotationUnknown
        };

        /// <summary>
        /// Reads the page content into graphics objects: one text object per text-showing
        /// operation, one path object per painted path, and one object per drawn XObject.
        /// </summary>
        public common.Progressive StartParse(int flags, object? pause, bool isReparse)
        {
            _objects.Clear();
            _operations = ContentParser.Parse(ContentParser.ReadContent(_page));
            new ContentReader(this).Read(_operations, _page.Resources);
            // Parsing finishes before this returns, and the flags, pause and isReparse arguments
            // are not used, whereas Foxit can parse in steps that the caller drives through the
            // returned Progressive.
            return new common.Progressive();
        }

        public Annot AddAnnot(Annot.Type type, RectF rect)
        {
            var annot = new PdfDictionary(_page.Owner);
            annot.Elements.SetName("/Type", "/Annot");
            // The subtype is Square whatever type is passed, whereas Foxit creates an annotation
            // of the requested type.
            annot.Elements.SetName("/Subtype", "/Square");
            annot.Elements["/Rect"] = new PdfArray(_page.Owner,
                new PdfReal(rect.left), new PdfReal(rect.bottom), new PdfReal(rect.right), new PdfReal(rect.top));
            _page.Owner.Internals.AddObject(annot);
            var annots = _page.Elements.GetArray("/Annots");
            if (annots == null)
                _page.Elements["/Annots"] = annots = new PdfArray(_page.Owner);
            annots.Elements.Add(annot.Reference!);
            return new Annot(annot);
        }

        /// <summary>
        /// Draws the annotation's normal appearance as a form XObject after the page's objects
        /// and removes the annotation.
        /// </summary>
        public bool FlattenAnnot(Annot annot)
        {
            var appearance = annot.Dictionary.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
            PdfArrays.RemoveDictionary(_page.Elements.GetArray("/Annots"), annot.Dictionary);

            if (appearance == null)
                return false;

            var name = AddResource("/XObject", "/FxAnnot", appearance.Reference!);
            var box = appearance.Elements.GetRectangle("/BBox");
            var form = new FormXObject(name) { Bounds = (box.X1, box.Y1, box.X2, box.Y2) };
            InsertGraphicsObject(GetLastGraphicsObjectPosition(GraphicsObject.Type.e_All), form);
            return true;
        }

        /// <summary>
        /// The topmost object of the type whose rectangle holds the given one, give or take half a
        /// point.
        /// </summary>
        public GraphicsObject? GetGraphicsObjectAtRectangle(RectF rect, GraphicsObject.Type type)
            => _objects.LastOrDefault(p => Matches(p, type) && p.GetRect() is var bounds
                                           && bounds.left <= rect.left + 0.5 && bounds.bottom <= rect.bottom + 0.5
                                           && bounds.right >= rect.right - 0.5 && bounds.top >= rect.top - 0.5);

        public long GetFirstGraphicsObjectPosition(GraphicsObject.Type type)
            => _objects.FirstOrDefault(p => Matches(p, type))?.Position ?? 0;

        public long GetNextGraphicsObjectPosition(long position, GraphicsObject.Type type)
            => _objects.Skip(_objects.FindIndex(p => p.Position == position) + 1).FirstOrDefault(p => Matches(p, type))?.Position ?? 0;

        public long GetLastGraphicsObjectPosition(GraphicsObject.Type type)
            => _objects.LastOrDefault(p => Matches(p, type))?.Position ?? 0;

        public GraphicsObject GetGraphicsObject(long position) => _objects.First(p => p.Position == position);

        /// <summary>
        /// Inserts after the object at the position, or first for position 0.
        /// </summary>
        public long InsertGraphicsObject(long position, GraphicsObject graphicsObject)
        {
            graphicsObject.Position = _nextPosition++;
            _objects.Insert(_objects.FindIndex(p => p.Position == position) + 1, graphicsObject);
            return graphicsObject.Position;
        }

        /// <summary>
        /// Writes the page content again: the page's own operations with the marked content that
        /// was added or changed, then the objects made in code, in their order.
        /// </summary>
        public bool GenerateContent()
        {
            var starts = new Dictionary<ContentOperation, List<GraphicsObject>>(ReferenceEqualityComparer.Instance);
            var ends = new Dictionary<ContentOperation, List<GraphicsObject>>(ReferenceEqualityComparer.Instance);
            foreach (var graphicsObject in _objects.Where(p => p.Operations.Count > 0))
            {
                Add(starts, graphicsObject.Operations[0], graphicsObject);
                Add(ends, graphicsObject.Operations[^1], graphicsObject);
            }

            var content = new StringBuilder("q\n");
            foreach (var operation in _operations)
            {
                foreach (var graphicsObject in starts.GetValueOrDefault(operation) ?? new List<GraphicsObject>())
                    content.Append(BeginAddedItems(graphicsObject));

                content.Append(operation.Operator is "BDC" ? ContentParser.Serialize(operation) : operation.Raw).Append('\n');
                foreach (var graphicsObject in ends.GetValueOrDefault(operation) ?? new List<GraphicsObject>())
                    content.Append(EndAddedItems(graphicsObject));
            }

            content.Append("Q\n");
            foreach (var graphicsObject in _objects.Where(p => p.Operations.Count == 0))
                content.Append(BeginAddedItems(graphicsObject)).Append(graphicsObject.Write(this)).Append(' ').Append(EndAddedItems(graphicsObject)).Append('\n');

            ContentParser.WriteContent(_page, content.ToString());
            return true;
        }

        /// <summary>
        /// Releases nothing, whereas disposing a Foxit page releases the underlying native page
        /// object.
        /// </summary>
        public void Dispose()
        {
        }

        internal string AddHelveticaResource()
        {
            var font = new PdfDictionary(_page.Owner);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            var fonts = _page.Resources.Elements.GetDictionary("/Font");
            var existing = fonts?.Elements.FirstOrDefault(p => (p.Value is PdfReference reference ? reference.Value : p.Value) is PdfDictionary dictionary
                                                              && dictionary.Elements.GetName("/BaseFont") == "/Helvetica"
                                                              && dictionary.Elements.GetName("/Encoding") == "/WinAnsiEncoding").Key;
            if (existing != null)
                return existing;

            _page.Owner.Internals.AddObject(font);
            return AddResource("/Font", "/FxHelv", font.Reference!);
        }

        internal void AddParsedObject(GraphicsObject graphicsObject)
        {
            graphicsObject.Position = _nextPosition++;
            _objects.Add(graphicsObject);
        }

        private string AddResource(string category, string prefix, PdfReference reference)
        {
            var entries = _page.Resources.Elements.GetDictionary(category);
            if (entries == null)
                _page.Resources.Elements[category] = entries = new PdfDictionary(_page.Owner);

            var index = 0;
            while (entries.Elements.ContainsKey(prefix + index))
                index++;
            entries.Elements[prefix + index] = reference;
            return prefix + index;
        }

        private static string BeginAddedItems(GraphicsObject graphicsObject)
            => string.Concat(graphicsObject.MarkedContent.Items.Where(p => p.IsAdded)
                .Select(p => p.Tag + " " + ContentParser.Serialize(p.Properties?.Entries) + " BDC "));

        private static string EndAddedItems(GraphicsObject graphicsObject)
            => string.Concat(graphicsObject.MarkedContent.Items.Where(p => p.IsAdded).Select(_ => "EMC "));

        private static void Add(Dictionary<ContentOperation, List<GraphicsObject>> map, ContentOperation operation, GraphicsObject graphicsObject)
        {
            if (!map.TryGetValue(operation, out var list))
                map[operation] = list = new List<GraphicsObject>();
            list.Add(graphicsObject);
        }

        private static bool Matches(GraphicsObject graphicsObject, GraphicsObject.Type type)
            => type == GraphicsObject.Type.e_All || graphicsObject.Kind == type;

        private float BoxWidth => Math.Abs(VisibleBox.right - VisibleBox.left);

        private float BoxHeight => Math.Abs(VisibleBox.top - VisibleBox.bottom);

        private RectF VisibleBox => _page.Elements.ContainsKey("/CropBox") ? GetBox(BoxType.e_CropBox) : GetBox(BoxType.e_MediaBox);
    }
}
