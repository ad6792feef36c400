/*
 * Converts one queued PDF into three temporary outputs: an XFDF of its annotations, a PNG
 * thumbnail of page 1, and an XOD file, with lifecycle and progress reported through events.
 * ProcessAsync opens the file either directly or as a stream chosen by FileAndDocumentProvider,
 * trying read-write, then read-only, then an outside provider. It then unlocks the document,
 * flattens annotations and legacy signature stamps, and writes the outputs in a fixed order.
 * FileAndDocumentProvider is static shared state that is reset before and after each job, so two
 * jobs must not run at once. Caught failures are recorded on command.Error instead of being
 * rethrown.
 */
using pdftron.PDF;
using pdftron.Filters;
using System;
using pdftron.SDF;
using Windows.Storage.Streams;
using Windows.Storage;
using pdftron.FDF;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.IO;

namespace TELVATO
{
    class TELVATOConverter : TELVATOQueue.IXWSWorker
    {
        #region Events

        public event TELVATOQueue.TELVATOWorkerCommand WorkQueued;

        public event TELVATOQueue.TELVATOWorkerCommand WorkStarted;

        public event TELVATOQueue.TELVATOWorkerCommand WorkCompleted;

        public event TELVATOQueue.TELVATOWorkerCommand WorkFailed;

        public event TELVATOQueue.TELVATOWorkerCommand WorkCanceled;
        #endregion

        internal TELVATOConverter() { }

        internal ConcurrentQueue<TELVATODocument> Completed { get; set; }

        /// <summary>
        /// Returns true only when all three outputs were written. It returns false on cancellation,
        /// on any caught exception, or when no stream could be opened; in that last case doc stays
        /// null, no Error is set and WorkFailed is not raised.
        /// </summary>
        public async Task<bool> ProcessAsync(TELVATOCommand command)
        {
            bool retValue = false;

            PDFDoc doc = null;
            try
            {
                StorageFile file = command.Document.File;

                // The result is discarded. Because this runs before NotifyStarted, a failure here
                // skips the started event and goes straight to the catch blocks.
                await file.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                NotifyStarted(command);

                // Clears any stream or file left in the shared provider before this job claims it.
                FileAndDocumentProvider.Reset();
                FileAndDocumentProvider.CurrentlyUsedFile = file;

                if (command.NeedsStream)
                {
                    try
                    {
                        // First, try to open the file for reading and writing.
                        FileAndDocumentProvider.InternalCurrentlyUsedStream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask().ConfigureAwait(false);
                        FileAndDocumentProvider.IsCurrentlyUsedFileReadOnly = false;
                    }
                    catch (Exception)
                    {
                    }

                    // Each fallback runs only if the earlier attempts left no stream. Their
                    // exceptions are swallowed so control falls through to the next option.
                    if (!FileAndDocumentProvider.HasCurrentStream)
                    {
                        try
                        {
                            // Otherwise, try to open the file for reading as a stream, and make it available for everyone else.
                            FileAndDocumentProvider.InternalCurrentlyUsedStream = await file.OpenAsync(FileAccessMode.Read).AsTask().ConfigureAwait(false);
                            FileAndDocumentProvider.IsCurrentlyUsedFileReadOnly = true;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!FileAndDocumentProvider.HasCurrentStream &&
                        FileAndDocumentProvider.OutsideTELVATOFileProvider != null &&
                        FileAndDocumentProvider.OutsideTELVATOFileProvider.HasStreamForFile(FileAndDocumentProvider.CurrentlyUsedFile))
                    {
                        try
                        {
                            // Finally, if the outside file provider provides a stream, use it.
                            FileAndDocumentProvider.InternalCurrentlyUsedStream = FileAndDocumentProvider.OutsideTELVATOFileProvider.GetStreamForFile(FileAndDocumentProvider.CurrentlyUsedFile);
                            // The read-only flag comes from the outside provider and is not
                            // assumed.
                            FileAndDocumentProvider.IsCurrentlyUsedFileReadOnly = FileAndDocumentProvider.OutsideTELVATOFileProvider.IsStreamReadOnly(FileAndDocumentProvider.CurrentlyUsedFile);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // If every attempt failed, doc stays null and all conversion steps below are
                    // skipped.
                    if (FileAndDocumentProvider.HasCurrentStream)
                    {
                        doc = new PDFDoc(FileAndDocumentProvider.InternalCurrentlyUsedStream);
                    }
                }
                else
                {
                    // Without NeedsStream, the document opens from the StorageFile itself and the
                    // provider stream is never set.
                    doc = new PDFDoc(file);
                }

                if (doc != null)
                {
                    // Tries an empty password first and uses command.Password only if that attempt
                    // returns false. The second call's result is not checked here.
                    if (false == doc.InitStdSecurityHandler(""))
                    {
                        doc.InitStdSecurityHandler(command.Password);
                    }

                    // Flattening comes before every export, so the XFDF, thumbnail and XOD all see
                    // the flattened document. Flattened content becomes page content, so it still
                    // shows in the thumbnail even though that drawing skips annotations.
                    doc.FlattenAnnotations(true);

                    // Flatten Xodo signatures
                    FlattenXodoSignatures(doc);
                    // The order matters. Each step stores its temporary file on the command, and
                    // the XOD refers to annotations externally, which pairs it with the XFDF
                    // written first.
                    await CreateXfdfAsync(command, doc).ConfigureAwait(false);
                    await CreateThumbAsync(command, doc).ConfigureAwait(false);
                    await CreateXodAsync(command, doc).ConfigureAwait(false);
                    retValue = true;
                }
            }
            catch (OperationCanceledException)
            {
                NotifyCanceled(command);
            }
            catch (FileNotFoundException fnfe)
            {
                command.Error = new TELVATOError(TELVATOError.TELVATOErrorType.FileNotFound, fnfe);
            }
            catch (TELVATOException e)
            {
                command.Error = e.Error;
            }
            catch (Exception e)
            {
                // Any exception not matched above is recorded as a Conversion error that wraps the
                // original.
                command.Error = new TELVATOError(TELVATOError.TELVATOErrorType.Conversion, e);
            }
            finally
            {
                // The document is disposed before the stream it was opened on, and Reset runs last
                // so the next job starts with an empty provider.
                if (doc != null)
                {
                    doc.Dispose();
                }
                if (FileAndDocumentProvider.HasCurrentStream)
                {
                    FileAndDocumentProvider.InternalCurrentlyUsedStream.Dispose();
                }

                FileAndDocumentProvider.Reset();
            }

            if (command.Error != null)
            {
                NotifyFailed(command);
            }

            return retValue;
        }

        /// <summary>
        /// The null check avoids invoking an event that has no subscribers; NotifyFailed and
        /// NotifyCanceled follow the same pattern.
        /// </summary>
        private void NotifyStarted(TELVATOCommand command)
        {
            if (WorkStarted != null)
            {
                WorkStarted(command);
            }
        }

        private void NotifyFailed(TELVATOCommand command)
        {
            if (WorkFailed != null)
            {
                WorkFailed(command);
            }
        }

        private void NotifyCanceled(TELVATOCommand command)
        {
            if (WorkCanceled != null)
            {
                WorkCanceled(command);
            }
        }


        /// <summary>
        /// Allocates the temporary target and stores it on the command before ToXodAsync reads
        /// command.XodPath.
        /// </summary>
        private async Task CreateXodAsync(TELVATOCommand command, PDFDoc doc)
        {
            command.XodPath = await TELVATOClient.Instance.GetTempFileAsync("xod").ConfigureAwait(false);
            await ToXodAsync(command, doc).ConfigureAwait(false);
        }

        /// <summary>
        /// Callers must set command.XodPath first. Cancellation is checked before conversion, after
        /// the monitor is created, on every monitor step and on every chunk written.
        /// </summary>
        public async Task ToXodAsync(TELVATOCommand command, PDFDoc doc)
        {
            StorageFile outFile = command.XodPath;
            using (IRandomAccessStream destStream = await outFile.OpenAsync(FileAccessMode.ReadWrite).AsTask().ConfigureAwait(false))
            {
                var opts = new XODOutputOptions();
                // Annotations go to external XFDF rather than into the XOD, and embedded
                // thumbnails are off because a separate PNG is produced.
                opts.SetAnnotationOutput(AnnotationOutputFlag.e_external_xfdf);
                opts.SetOutputThumbnails(false);

                command.ThrowIfCancellationRequested();
                command.Document.State = TELVATODocument.TELVATODocumentState.Sharing;
                var monitor = pdftron.PDF.Convert.ToXodWithMonitor(doc, opts);
                command.ThrowIfCancellationRequested();
                // Each Next advances the conversion by one step and reports its progress value.
                while (monitor.Next())
                {
                    command.ThrowIfCancellationRequested();
                    command.Document.NotifyProgressConversion(monitor.Progress);
                }
                // If the monitor finished without being ready, there is no output stream to copy.
                if (monitor.Ready == false)
                {
                    throw new Exception("Unexpected error occurred getting conversion stream.");
                }

                var filter = new FilterReader(monitor.Filter);
                uint total_bytes = 0;

                int buffer_size = 2048;
                byte[] buffer = new byte[buffer_size];

                // The first chunk is read before the loop, so an empty result writes nothing but
                // still reports 100.
                uint read = filter.Read(buffer);
                total_bytes += read;

                using (DataWriter writer = new DataWriter(destStream))
                {
                    while (read > 0)
                    {
                        command.ThrowIfCancellationRequested();

                        // Shrinks the buffer for a short chunk so WriteBytes copies only the bytes
                        // actually read. For example, 700 remaining bytes make the buffer 700
                        // long.
                        if (read < buffer_size)
                        {
                            Array.Resize(ref buffer, (int)read);
                        }

                        writer.WriteBytes(buffer);
                        // StoreAsync commits each chunk to the destination stream before the next
                        // read.
                        await writer.StoreAsync().AsTask().ConfigureAwait(false);
                        read = filter.Read(buffer);
                        total_bytes += read;
                        await writer.FlushAsync().AsTask().ConfigureAwait(false);

                        command.Document.NotifyProgressConversion(monitor.Progress);
                    }

                    // Forces the final progress to 100 whatever the monitor last reported.
                    command.Document.NotifyProgressConversion(100);

                    await writer.FlushAsync().AsTask().ConfigureAwait(false);
                    await destStream.FlushAsync().AsTask().ConfigureAwait(false);
                }
            }
        }

        private async Task CreateXfdfAsync(TELVATOCommand command, PDFDoc doc)
        {
            // The FDF extract is saved as XFDF through a filter that wraps the file stream. The
            // using blocks dispose the filter, then the stream, then the FDFDoc.
            command.ThrowIfCancellationRequested();
            command.XFDFPath = await TELVATOClient.Instance.GetTempFileAsync("xfdf").ConfigureAwait(false);
            using (FDFDoc fdfDoc = doc.FDFExtract((PDFDocExtractFlag)5))
            {
                using (IRandomAccessStream ras = await command.XFDFPath.OpenAsync(FileAccessMode.ReadWrite).AsTask().ConfigureAwait(false))
                {
                    using (var filter = new RandomAccessStreamFilter(ras))
                    {
                        await fdfDoc.SaveAsXFDFAsync(filter).AsTask().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Draws page 1 with annotations off, sized by ThumbDim, and exports it as a PNG straight
        /// to the temporary file's path.
        /// </summary>
        private async Task CreateThumbAsync(TELVATOCommand command, PDFDoc doc)
        {
            command.ThrowIfCancellationRequested();
            command.ThumbPath = await TELVATOClient.Instance.GetTempFileAsync("png").ConfigureAwait(false);
            var page = doc.GetPage(1);
            var thumbDim = ThumbDim.CalculateThumbnailDimensions(page);
            using (var pdfDraw = new PDFDraw())
            {
                pdfDraw.SetImageSize(thumbDim.Width, thumbDim.Height);
                pdfDraw.SetDrawAnnotations(false);
                pdfDraw.Export(page, command.ThumbPath.Path, "PNG");
            }
        }

        private async Task<StorageFile> CreateFileSinkAsync(TELVATOCommand command)
        {
            var telvatoFolder = await TELVATOClient.Instance.GetTELVATOFolderAsync().ConfigureAwait(false);

            var sanitized = Path.GetFileNameWithoutExtension(command.Document.Filename) + @".xod";

            StorageFile retValue = await telvatoFolder.CreateFileAsync(sanitized, Windows.Storage.CreationCollisionOption.GenerateUniqueName).AsTask().ConfigureAwait(false);

            return retValue;
        }

        /// <summary>
        /// Walks every page and flattens stamp annotations that carry the pdftronSignatureStamp
        /// key. Any exception is sent to analytics and swallowed, so conversion continues with
        /// whatever was flattened up to that point.
        /// </summary>
        private void FlattenXodoSignatures(PDFDoc doc)
        {
            try
            {
                // Flatten Xodo signatures so that there are no copies of the signature.
                PageIterator pageIterator = doc.GetPageIterator();

                while (pageIterator.HasNext())
                {
                    Page page = pageIterator.Current();
                    int numAnnots = page.GetNumAnnots();
                    for (int i = 0; i < numAnnots; i++)
                    {
                        IAnnot annot = page.GetAnnot(i);

                        if (annot.IsValid())
                        {
                            Obj obj;
                            AnnotType type = annot.GetAnnotType();
                            if (type == AnnotType.e_Stamp)
                            {
                                // Found a stamp annotation.  Determine if it's a legacy signature stamp
                                obj = annot.GetSDFObj();
                                if (obj != null)
                                {
                                    var val = obj.FindObj("pdftronSignatureStamp");

                                    // exists only on legacy fields 
                                    if (val != null)
                                    {
                                        // Flatten the field...
                                        annot.Flatten(page);
                                        // and reset the loop to the current index.
                                        --numAnnots;
                                        // Flattening removes the annotation, so later ones shift
                                        // down one index. With 3 annotations and a flatten at
                                        // index 1, numAnnots becomes 2 and i returns to 0. The
                                        // loop increment then revisits index 1, which now holds
                                        // the old third annotation.
                                        --i;
                                    }
                                }
                            }
                        }
                    }

                    // Advances only after every annotation on the current page has been examined.
                    pageIterator.Next();
                }
            }
            catch (Exception e)
            {
                TELVATOClient.Instance.AnalyticsHandler.SendException(e, "TELVATO", "Flatten Signatures failed");
            }
        }

        /* Thumbnail dimensions data structure */
        private class ThumbDim
        {
            /// <summary>
            /// Caps the longer side of the thumbnail, in pixels; the shorter side is scaled by the
            /// page's aspect ratio.
            /// </summary>
            private const int MAX_THUMB_DIM = 256;
            public int Width;
            public int Height;

            /* Calculate the thumbnail dimensions */
            public static ThumbDim CalculateThumbnailDimensions(Page page)
            {
                var retValue = new ThumbDim();
                double width = page.GetPageWidth();
                double height = page.GetPageHeight();
                double ratio = width / height;
                // For a 612x792 page the ratio is about 0.773, giving Height 256 and Width
                // (int)197.8 = 197. For a 792x612 page the result is Width 256, Height 197. A
                // square page takes the else branch and gives 256x256.
                if (ratio > 1)
                {
                    retValue.Width = MAX_THUMB_DIM;
                    retValue.Height = (int)(MAX_THUMB_DIM / ratio);
                }
                else
                {
                    retValue.Height = MAX_THUMB_DIM;
                    retValue.Width = (int)(MAX_THUMB_DIM * ratio);
                }

                return retValue;
            }
        }
    }
}
