// Stand-in for Aspose.PDF (stubs/Aspose.Pdf): pages, their boxes, annotations and image placements.
using System.Collections;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfStubSupport;

namespace Aspose.Pdf
{
    /// <summary>
    /// Pages numbered from 1.
    /// </summary>
    public sealed class PageCollection : IEnumerable<Page>
    {
        private readonly Document _document;

        internal PageCollection(Document document) => _document = document;

        public int Count => _document.Pdf.PageCount;

        public Page this[int pageNumber] => new Page(_document, pageNumber - 1);

        /// <summary>
        /// Adds a copy of a page of another document.
        /// </summary>
        public Page Add(Page page)
        {
            _document.Pdf.AddPage(page.Document.GetImportablePage(page.Index));
            return this[Count];
        }

        public void Add(PageCollection pages)
        {
            foreach (var page in pages.ToList())
                Add(page);
        }

        public IEnumerator<Page> GetEnumerator()
            => Enumerable.Range(1, Count).Select(p => this[p]).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Page
    {
        internal Page(Document document, int index)
        {
            Document = document;
            Index = index;
        }

        public Rectangle MediaBox
        {
            get
            {
                var box = Pdf.MediaBox;
                return new Rectangle(box.X1, box.Y1, box.X2, box.Y2);
            }
        }

        public PageInfo PageInfo => new PageInfo(Pdf.Width.Point, Pdf.Height.Point);

        public Annotations.AnnotationCollection Annotations => new Annotations.AnnotationCollection(Pdf);

        internal Document Document { get; }

        internal int Index { get; }

        internal PdfPage Pdf => Document.Pdf.Pages[Index];

        public void Accept(ImagePlacementAbsorber absorber)
            => absorber.Visit(ContentParser.ReadContent(Pdf), Pdf.Resources, PdfMatrix.Identity);
    }

    public sealed class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }

        public double LLX { get; }

        public double LLY { get; }

        public double URX { get; }

        public double URY { get; }

        public double Width => URX - LLX;

        public double Height => URY - LLY;
    }

    public sealed class PageInfo
    {
        internal PageInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }

    public sealed class ImagePlacement
    {
        internal ImagePlacement(Rectangle rectangle, Devices.Resolution resolution)
        {
            Rectangle = rectangle;
            Resolution = resolution;
        }

        public Rectangle Rectangle { get; }

        public Devices.Resolution Resolution { get; }
    }

    /// <summary>
    /// Finds each image drawn on a page, inside forms too: the rectangle it is placed in and its
    /// resolution, pixels over placed size.
    /// </summary>
    public sealed class ImagePlacementAbsorber
    {
        public List<ImagePlacement> ImagePlacements { get; } = new List<ImagePlacement>();

        internal void Visit(string content, PdfDictionary resources, PdfMatrix matrix)
        {
            var stack = new Stack<PdfMatrix>();
            foreach (var operation in ContentParser.Parse(content))
            {
                switch (operation.Operator)
                {
                    case "q":
                        stack.Push(matrix);
                        break;
                    case "Q" when stack.Count > 0:
                        matrix = stack.Pop();
                        break;
                    case "cm":
                        matrix = PdfMatrix.FromOperands(operation).Then(matrix);
                        break;
                    case "Do":
                        var xObject = resources.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(operation.Name(0));
                        if (xObject?.Elements.GetName("/Subtype") == "/Image")
                            AddImage(xObject, matrix);
                        else if (xObject?.Elements.GetName("/Subtype") == "/Form" && xObject.Stream != null)
                            Visit(System.Text.Encoding.Latin1.GetString(xObject.Stream.UnfilteredValue),
                                xObject.Elements.GetDictionary("/Resources") ?? resources,
                                PdfMatrix.FromArray(xObject.Elements.GetArray("/Matrix")).Then(matrix));
                        break;
                }
            }
        }

        private void AddImage(PdfDictionary image, PdfMatrix matrix)
        {
            var (left, bottom, right, top) = matrix.Bounds(0, 0, 1, 1);
            var rectangle = new Rectangle(left, bottom, right, top);
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
                return;

            var resolutionX = (int)Math.Round(image.Elements.GetInteger("/Width") * 72d / rectangle.Width);
            var resolutionY = (int)Math.Round(image.Elements.GetInteger("/Height") * 72d / rectangle.Height);
            ImagePlacements.Add(new ImagePlacement(rectangle, new Devices.Resolution(resolutionX, resolutionY)));
        }
    }
}

namespace Aspose.Pdf.Annotations
{
    public enum AnnotationType
    {
        Other,
        Widget
    }

    public class Annotation
    {
        internal Annotation(PdfDictionary dictionary) => Dictionary = dictionary;

        public AnnotationType AnnotationType
            => Dictionary.Elements.GetName("/Subtype") == "/Widget" ? AnnotationType.Widget : AnnotationType.Other;

        internal PdfDictionary Dictionary { get; }
    }

    public sealed class AnnotationCollection : IEnumerable<Annotation>
    {
        private readonly PdfPage _page;

        internal AnnotationCollection(PdfPage page) => _page = page;

        public int Count => Annots?.Elements.Count ?? 0;

        private PdfArray? Annots => _page.Elements.GetArray("/Annots");

        public void Clear() => _page.Elements.Remove("/Annots");

        public void Delete(Annotation annotation) => PdfArrays.RemoveDictionary(Annots, annotation.Dictionary);

        /// <summary>
        /// Widgets of signature fields come as Forms.SignatureField.
        /// </summary>
        public IEnumerator<Annotation> GetEnumerator()
        {
            var annots = Annots;
            for (var i = 0; annots != null && i < annots.Elements.Count; i++)
            {
                var dictionary = annots.Elements.GetDictionary(i);
                if (dictionary == null)
                    continue;

                var fieldType = dictionary.Elements.GetName("/FT");
                if (string.IsNullOrEmpty(fieldType))
                    fieldType = dictionary.Elements.GetDictionary("/Parent")?.Elements.GetName("/FT");

                yield return fieldType == "/Sig" ? new Forms.SignatureField(dictionary) : new Annotation(dictionary);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Aspose.Pdf.Forms
{
    public sealed class SignatureField : Annotations.Annotation
    {
        internal SignatureField(PdfDictionary dictionary)
            : base(dictionary)
        {
        }
    }
}

namespace Aspose.Pdf.Optimization
{
    public class OptimizationOptions
    {
        public bool RemoveUnusedObjects { get; set; }

        public bool RemoveUnusedStreams { get; set; }
    }
}
