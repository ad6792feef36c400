// Stand-in for the pdftron SDK's FDF documents, filters and analytics handler (pdftron.FDF,
// pdftron.Filters, pdftron.PDF.Tools.Utilities): a filter is a .NET stream, an FDF document
// writes its form fields as XFDF, and analytics go to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Xml.Linq;
using pdftron.Filters;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace pdftron.Filters
{
    /// <summary>
    /// A source or sink of bytes.
    /// </summary>
    public class Filter : IDisposable
    {
        internal Filter(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; private set; }

        /// <summary>
        /// Flushes what was written; the stream itself belongs to whoever made it.
        /// </summary>
        public void Dispose()
        {
            Stream.Flush();
        }
    }

    /// <summary>
    /// Writes to, or reads from, a random-access stream.
    /// </summary>
    public sealed class RandomAccessStreamFilter : Filter
    {
        public RandomAccessStreamFilter(IRandomAccessStream stream) : base(stream.AsStream())
        {
        }
    }

    public sealed class FilterReader
    {
        private readonly Filter mFilter;

        public FilterReader(Filter filter)
        {
            mFilter = filter;
        }

        /// <summary>
        /// Fills the buffer as far as the filter has bytes; 0 at its end.
        /// </summary>
        public uint Read(byte[] buf)
        {
            return (uint)mFilter.Stream.Read(buf, 0, buf.Length);
        }
    }
}

namespace pdftron.FDF
{
    public sealed class FDFDoc : IDisposable
    {
        private readonly IList<KeyValuePair<string, string>> mFields;

        internal FDFDoc(IList<KeyValuePair<string, string>> fields)
        {
            mFields = fields;
        }

        /// <summary>
        /// Writes the fields as an XFDF document (ISO 19444-1).
        /// </summary>
        public IAsyncAction SaveAsXFDFAsync(Filter filter)
        {
            return AsyncInfo.Run(async token =>
            {
                XNamespace ns = "http://ns.adobe.com/xfdf/";
                XDocument xfdf = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                    new XElement(ns + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"),
                        new XElement(ns + "fields", mFields.Select(f =>
                            new XElement(ns + "field", new XAttribute("name", f.Key), new XElement(ns + "value", f.Value))))));
                await xfdf.SaveAsync(filter.Stream, SaveOptions.None, token).ConfigureAwait(false);
            });
        }

        public void Dispose()
        {
        }
    }
}

namespace pdftron.PDF.Tools.Utilities
{
    /// <summary>
    /// The app's analytics hook; this base writes each report to System.Diagnostics.Trace.
    /// </summary>
    public class AnalyticsHandlerBase
    {
        public virtual void SendEvent(string tag)
        {
            Trace.WriteLine("[analytics] event: " + tag);
        }

        public virtual void SendEvent(string category, string label)
        {
            Trace.WriteLine("[analytics] event: " + category + ": " + label);
        }

        public virtual void SendException(Exception e, string category, string message)
        {
            Trace.WriteLine("[analytics] exception: " + category + ": " + message + ": " + e);
        }

        public virtual void SendException(Exception e, IDictionary<string, string> data)
        {
            Trace.WriteLine("[analytics] exception: " + string.Join(", ", data.Select(p => p.Key + "=" + p.Value)) + ": " + e);
        }
    }
}
