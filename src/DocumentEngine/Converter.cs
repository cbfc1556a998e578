/*
 * Renders a document template into PDF bytes or page bitmaps through the DocEngine Renderer. Each
 * method builds a values provider for the document and loads the template schema text through a
 * StringReader. It then calls Render and Draw(0) in that order and reads the result off the
 * renderer. Both PDF overloads hold one static lock for the whole run, so PDF conversions from
 * different threads run one after another.
 */
using ZvitShared.Helpers;
using System;
using System.IO;
using DMF.DocEngine;

namespace ZvitShared.DocumentEngine
    {
    public class Converter
        {
        /// <summary>
        /// Shared by both ConvertToPDF overloads, and being static it orders PDF rendering across
        /// all callers in the process.
        /// </summary>
        static object _lock = new object();
        public static byte[] ConvertToPDF(DMF.DocEngine.SimpleVisualDocument doc)
            {
            lock (_lock)
                {
                DocValueFormatter frm = new DocValueFormatter(true, "-", "-", doc.UmDigit);
                FormattedValuesProviderSimple prov = new FormattedValuesProviderSimple(true, doc, frm);
                using (DMF.DocEngine.Renderer r = new DMF.DocEngine.Renderer())
                    {
                    using (TextReader tr = new StringReader(doc.Schema))
                        {
                        r.GoalIsPDF = true;
                        r.ReadOnly = true;
                        r.LoadTemplate(prov, tr, -1);
                        r.Render();                        
                        r.Draw(0);
                        // PDFFile is read before the using blocks dispose the renderer and the
                        // reader, so the bytes are taken while the renderer is still alive.
                        return r.PDFFile;
                        }
                    }
                }
            }
        public static byte[] ConvertToPDF(ZvitInterface.ZDocumentImplData docData)
            {
            lock (_lock)
                {
                var doc = docData.GetDocumentInstance() as DMF.Document.RTFDocument;
                string shema = doc.RTFReport.RTFShema;
                DMF.DocEngine.FormattedValuesProviderBase prov = new FormattedValuesProviderVDoc(true, docData, doc);
                using (DMF.DocEngine.Renderer r = new DMF.DocEngine.Renderer())
                    {
                    using (TextReader tr = new StringReader(shema))
                        {
                        r.GoalIsPDF = true;
                        r.ReadOnly = true;
                        r.LoadTemplate(prov, tr, -1);
                        r.Render();
                        r.Draw(0);
                        return r.PDFFile;
                        }
                    }
                }
            }
        /// <summary>
        /// Follows the same load, Render and Draw sequence as the PDF path, but sets GoalIsPDF to
        /// false and passes the caller's resolution to LoadTemplate in place of -1.
        /// </summary>
        public static System.Drawing.Bitmap[] ConvertToPageImages(ZvitInterface.ZDocumentImplData docData, int resolution)
            {
            var doc = docData.GetDocumentInstance() as DMF.Document.RTFDocument;
            string shema = doc.RTFReport.RTFShema;
            DMF.DocEngine.FormattedValuesProviderBase prov = new FormattedValuesProviderVDoc(true, docData, doc);
            using (DMF.DocEngine.Renderer r = new DMF.DocEngine.Renderer())
                {
                using (TextReader tr = new StringReader(shema))
                    {
                    r.GoalIsPDF = false;
                    // Set before rendering, because the returned array comes from a renderer that
                    // the using block then disposes; System.Drawing.Bitmap is IDisposable, so the
                    // caller owns these bitmaps.
                    r.DisposeBitmaps = false;
                    r.LoadTemplate(prov, tr, resolution);
                    r.Render();
                    r.Draw(0);
                    return r.RenderedBitmaps;
                    }
                }
            }
        }
    }
