// Stand-in for the pdftron SDK's document classes (pdftron.PDF, pdftron.SDF): a renderer is not
// rebuilt here. Documents are read with PdfPig: pages have their real sizes and annotations, the
// password check is real, and the conversion writes a plain archive of the pages' text. Nothing is
// drawn, so flattening leaves the pages as they are and a drawn page is blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using pdftron.FDF;
using pdftron.Filters;
using pdftron.SDF;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Tokens;
using Windows.Storage;
using Windows.Storage.Streams;
using PigAnnotation = UglyToad.PdfPig.Annotations.Annotation;
using PigPage = UglyToad.PdfPig.Content.Page;

namespace pdftron.SDF
{
    /// <summary>
    /// One value of a PDF object, such as an annotation's dictionary.
    /// </summary>
    public sealed class Obj
    {
        private readonly IToken mToken;

        internal Obj(IToken token)
        {
            mToken = token;
        }

        /// <summary>
        /// The dictionary's entry under the key, or null when there is none.
        /// </summary>
        public Obj FindObj(string name)
        {
            IToken value;
            DictionaryToken dictionary = mToken as DictionaryToken;
            return dictionary != null && dictionary.TryGet(NameToken.Create(name), out value) ? new Obj(value) : null;
        }
    }
}

namespace pdftron.PDF
{
    /// <summary>
    /// Annotation types, named after the PDF's /Subtype; e_Unknown for any other.
    /// </summary>
    public enum AnnotType
    {
        e_Text, e_Link, e_FreeText, e_Line, e_Square, e_Circle, e_Polygon, e_PolyLine, e_Highlight,
        e_Underline, e_Squiggly, e_StrikeOut, e_Stamp, e_Caret, e_Ink, e_Popup, e_FileAttachment,
        e_Sound, e_Movie, e_Widget, e_Screen, e_PrinterMark, e_TrapNet, e_Watermark, e_Unknown
    }

    /// <summary>
    /// What FDFExtract takes from the document; the stand-in takes the form fields for any value.
    /// </summary>
    public enum PDFDocExtractFlag
    {
    }

    public enum AnnotationOutputFlag
    {
        e_external_xfdf
    }

    public sealed class PDFDoc : IDisposable
    {
        private readonly byte[] mBytes;
        private PdfDocument mDocument;
        private List<Page> mPages;

        public PDFDoc(IRandomAccessStream stream)
        {
            MemoryStream copy = new MemoryStream();
            Stream source = stream.AsStream();
            source.Position = 0;
            source.CopyTo(copy);
            mBytes = copy.ToArray();
        }

        public PDFDoc(StorageFile file)
        {
            mBytes = File.ReadAllBytes(file.Path);
        }

        /// <summary>
        /// True when the document opens with this password; a document without one opens with any.
        /// </summary>
        public bool InitStdSecurityHandler(string password)
        {
            try
            {
                PdfDocument document = PdfDocument.Open(mBytes, new ParsingOptions { Password = password ?? "" });
                Dispose();
                mDocument = document;
                mPages = Enumerable.Range(1, document.NumberOfPages).Select(n => new Page(document.GetPage(n))).ToList();
                return true;
            }
            catch (PdfDocumentEncryptedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A document not yet opened is opened without a password.
        /// </summary>
        private void EnsureOpen()
        {
            if (mPages == null && !InitStdSecurityHandler("")) throw new PdfDocumentEncryptedException("The document needs a password.");
        }

        private List<Page> Pages { get { EnsureOpen(); return mPages; } }

        internal int PageCount { get { return Pages.Count; } }

        /// <summary>
        /// Pages count from 1.
        /// </summary>
        public Page GetPage(int pageNumber)
        {
            return Pages[pageNumber - 1];
        }

        public PageIterator GetPageIterator()
        {
            return new PageIterator(Pages);
        }

        /// <summary>
        /// Flattening draws annotations into the page, and nothing is drawn here: pages stay as
        /// they are.
        /// </summary>
        public void FlattenAnnotations(bool formsOnly)
        {
        }

        public FDFDoc FDFExtract(PDFDocExtractFlag flag)
        {
            var fields = new List<KeyValuePair<string, string>>();
            AcroForm form;
            EnsureOpen();
            if (mDocument.TryGetForm(out form))
            {
                foreach (var field in form.Fields)
                {
                    IToken value;
                    string text = !field.Dictionary.TryGet(NameToken.V, out value) ? ""
                        : value is StringToken ? ((StringToken)value).Data
                        : value is NameToken ? ((NameToken)value).Data : value.ToString();
                    fields.Add(new KeyValuePair<string, string>(field.Information.PartialName ?? "", text));
                }
            }

            return new FDFDoc(fields);
        }

        public void Dispose()
        {
            if (mDocument != null) mDocument.Dispose();
        }
    }

    public sealed class Page
    {
        private readonly List<IAnnot> mAnnots;

        internal Page(PigPage page)
        {
            Source = page;
            mAnnots = page.GetAnnotations().Select(a => (IAnnot)new Annot(a)).ToList();
        }

        internal PigPage Source { get; private set; }

        public double GetPageWidth()
        {
            return Source.Width;
        }

        public double GetPageHeight()
        {
            return Source.Height;
        }

        public int GetNumAnnots()
        {
            return mAnnots.Count;
        }

        public IAnnot GetAnnot(int index)
        {
            return mAnnots[index];
        }

        internal void RemoveAnnot(IAnnot annot)
        {
            mAnnots.Remove(annot);
        }
    }

    public interface IAnnot
    {
        bool IsValid();

        AnnotType GetAnnotType();

        Obj GetSDFObj();

        void Flatten(Page page);
    }

    internal sealed class Annot : IAnnot
    {
        private readonly PigAnnotation mAnnotation;

        internal Annot(PigAnnotation annotation)
        {
            mAnnotation = annotation;
        }

        public bool IsValid()
        {
            return mAnnotation.AnnotationDictionary != null;
        }

        public AnnotType GetAnnotType()
        {
            AnnotType type;
            return Enum.TryParse("e_" + mAnnotation.Type, out type) ? type : AnnotType.e_Unknown;
        }

        public Obj GetSDFObj()
        {
            return new Obj(mAnnotation.AnnotationDictionary);
        }

        /// <summary>
        /// The annotation leaves the page's list; its appearance would be drawn into the page,
        /// which the stand-in does not draw.
        /// </summary>
        public void Flatten(Page page)
        {
            page.RemoveAnnot(this);
        }
    }

    /// <summary>
    /// Stands on one page at a time, from the first.
    /// </summary>
    public sealed class PageIterator
    {
        private readonly List<Page> mPages;
        private int mIndex;

        internal PageIterator(List<Page> pages)
        {
            mPages = pages;
        }

        public bool HasNext()
        {
            return mIndex < mPages.Count;
        }

        public Page Current()
        {
            return mPages[mIndex];
        }

        public void Next()
        {
            mIndex++;
        }
    }

    /// <summary>
    /// The stand-in's output holds neither annotations nor thumbnails, whatever is set here.
    /// </summary>
    public sealed class XODOutputOptions
    {
        public void SetAnnotationOutput(AnnotationOutputFlag flag)
        {
        }

        public void SetOutputThumbnails(bool include)
        {
        }
    }

    public static class Convert
    {
        public static ConversionMonitor ToXodWithMonitor(PDFDoc doc, XODOutputOptions options)
        {
            return new ConversionMonitor(doc);
        }
    }

    /// <summary>
    /// Converts one page at each Next: the output is a zip archive with one XML entry a page,
    /// holding its size and text. Progress runs from 0 to 100; Filter reads the archive once Ready.
    /// </summary>
    public sealed class ConversionMonitor
    {
        private readonly PDFDoc mDoc;
        private readonly MemoryStream mOutput = new MemoryStream();
        private readonly ZipArchive mArchive;
        private int mDone;

        internal ConversionMonitor(PDFDoc doc)
        {
            mDoc = doc;
            mArchive = new ZipArchive(mOutput, ZipArchiveMode.Create, true);
        }

        public int Progress { get { return mDoc.PageCount == 0 ? 100 : 100 * mDone / mDoc.PageCount; } }

        public bool Ready { get; private set; }

        public Filter Filter { get; private set; }

        public bool Next()
        {
            if (Ready) return false;
            if (mDone < mDoc.PageCount)
            {
                Page page = mDoc.GetPage(mDone + 1);
                XElement xml = new XElement("page",
                    new XAttribute("number", mDone + 1),
                    new XAttribute("width", page.GetPageWidth()),
                    new XAttribute("height", page.GetPageHeight()),
                    page.Source.Text);
                using (Stream entry = mArchive.CreateEntry("pages/" + (mDone + 1) + ".xml").Open())
                {
                    xml.Save(entry);
                }
                mDone++;
                return true;
            }

            mArchive.Dispose();
            mOutput.Position = 0;
            Filter = new Filter(mOutput);
            Ready = true;
            return false;
        }
    }

    /// <summary>
    /// Draws nothing: Export writes a blank white image of the size set.
    /// </summary>
    public sealed class PDFDraw : IDisposable
    {
        private int mWidth = 1;
        private int mHeight = 1;

        public void SetImageSize(int width, int height)
        {
            mWidth = Math.Max(1, width);
            mHeight = Math.Max(1, height);
        }

        public void SetDrawAnnotations(bool render)
        {
        }

        public void Export(Page page, string filename, string format)
        {
            if (!string.Equals(format, "PNG", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("The stand-in writes PNG only.");
            File.WriteAllBytes(filename, BlankPng.Create(mWidth, mHeight));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A white RGB PNG: signature, IHDR, one zlib IDAT of unfiltered rows, IEND.
    /// </summary>
    internal static class BlankPng
    {
        private static readonly uint[] sCrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        internal static byte[] Create(int width, int height)
        {
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            MemoryStream header = new MemoryStream();
            WriteInt(header, width);
            WriteInt(header, height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());

            MemoryStream data = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                byte[] row = Enumerable.Repeat((byte)255, 1 + 3 * width).ToArray();
                row[0] = 0;
                for (int y = 0; y < height; y++) zlib.Write(row, 0, row.Length);
            }
            WriteChunk(png, "IDAT", data.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            WriteInt(png, data.Length);
            png.Write(typeAndData, 0, typeAndData.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in typeAndData) crc = sCrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            WriteInt(png, (int)(crc ^ 0xFFFFFFFFu));
        }

        private static void WriteInt(Stream stream, int value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
