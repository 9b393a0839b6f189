// Stand-in for the Syncfusion PDF library (a paid product no registry serves). It holds only the members
// the API calls: load or create a document, draw text on its pages, copy pages across, save. The work is
// done by PdfSharpCore; fonts map onto the installed DejaVu faces.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Drawing
{
    public struct PointF
    {
        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }
}

namespace Syncfusion.Pdf
{
    public class PdfPageBase
    {
        private readonly PdfSharpCore.Pdf.PdfPage _page;
        private PdfGraphics _graphics;

        internal PdfPageBase(PdfSharpCore.Pdf.PdfPage page)
        {
            _page = page;
        }

        public PdfGraphics Graphics => _graphics ??= new PdfGraphics(XGraphics.FromPdfPage(_page));

        internal void Close()
        {
            _graphics?.Close();
            _graphics = null;
        }
    }

    public class PdfPage : PdfPageBase
    {
        internal PdfPage(PdfSharpCore.Pdf.PdfPage page) : base(page)
        {
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfSharpCore.Pdf.PdfDocument _document;
        private readonly List<PdfPageBase> _pages = new();

        internal PdfPageCollection(PdfSharpCore.Pdf.PdfDocument document, Func<PdfSharpCore.Pdf.PdfPage, PdfPageBase> wrap)
        {
            _document = document;
            foreach (var page in document.Pages)
            {
                _pages.Add(wrap(page));
            }
        }

        public int Count => _pages.Count;

        public PdfPageBase this[int index] => _pages[index];

        public PdfPage Add() => Add(_document.AddPage());

        internal PdfPage Add(PdfSharpCore.Pdf.PdfPage added)
        {
            var page = new PdfPage(added);
            _pages.Add(page);
            return page;
        }

        internal void Close() => _pages.ForEach(x => x.Close());
    }

    public class PdfDocument
    {
        internal readonly PdfSharpCore.Pdf.PdfDocument Document = new();

        public PdfDocument()
        {
            Pages = new PdfPageCollection(Document, x => new PdfPage(x));
        }

        public PdfPageCollection Pages { get; }

        // Appends the pages startIndex..endIndex of a loaded document.
        public void ImportPageRange(Parsing.PdfLoadedDocument source, int startIndex, int endIndex)
        {
            var imported = PdfReader.Open(new MemoryStream(source.ToBytes()), PdfDocumentOpenMode.Import);
            for (var i = startIndex; i <= endIndex; i++)
            {
                Pages.Add(Document.AddPage(imported.Pages[i]));
            }
        }

        public void Save(Stream stream)
        {
            Pages.Close();
            Document.Save(stream, false);
        }

        public void Close(bool completely = false)
        {
            Document.Dispose();
        }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedPage : PdfPageBase
    {
        internal PdfLoadedPage(PdfSharpCore.Pdf.PdfPage page) : base(page)
        {
        }
    }

    public class PdfLoadedDocument
    {
        private readonly PdfSharpCore.Pdf.PdfDocument _document;

        public PdfLoadedDocument(byte[] file)
        {
            _document = PdfReader.Open(new MemoryStream(file), PdfDocumentOpenMode.Modify);
            Pages = new PdfPageCollection(_document, x => new PdfLoadedPage(x));
        }

        public PdfPageCollection Pages { get; }

        public void Save(Stream stream)
        {
            Pages.Close();
            _document.Save(stream, false);
        }

        internal byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            Save(stream);
            return stream.ToArray();
        }

        public void Close(bool completely = false)
        {
            _document.Dispose();
        }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public enum PdfFontFamily { Helvetica, Courier, TimesRoman }

    public enum PdfFontStyle { Regular, Bold }

    public abstract class PdfFont
    {
        internal XFont Font { get; init; }
    }

    public class PdfStandardFont : PdfFont
    {
        public PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style = PdfFontStyle.Regular)
        {
            var name = family switch { PdfFontFamily.Courier => "DejaVu Sans Mono", PdfFontFamily.TimesRoman => "DejaVu Serif", _ => "DejaVu Sans" };
            Font = new XFont(name, size, style == PdfFontStyle.Bold ? XFontStyle.Bold : XFontStyle.Regular);
        }
    }

    public class PdfBrush
    {
        internal XBrush Brush { get; init; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black => new() { Brush = XBrushes.Black };
    }

    public class PdfGraphics
    {
        private readonly XGraphics _graphics;

        internal PdfGraphics(XGraphics graphics)
        {
            _graphics = graphics;
        }

        // The point is the top-left corner of the text, in points from the page's top-left corner.
        public void DrawString(string s, PdfFont font, PdfBrush brush, Syncfusion.Drawing.PointF point)
        {
            _graphics.DrawString(s ?? "", font.Font, brush.Brush, new XRect(point.X, point.Y, 0, 0), XStringFormats.TopLeft);
        }

        internal void Close() => _graphics.Dispose();
    }
}
