// Stand-in for Microsoft.Office.Interop.Word (Word is a host program, not rebuilt here): just the
// types and members the plug-in uses. Documents.Open and ExportAsFixedFormat hand the conversion to
// LibreOffice (soffice --headless --convert-to pdf) and put the PDF at the path asked for.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0 }
    public enum WdExportItem { wdExportDocumentContent = 0 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }

    public interface _Document
    {
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public interface Document : _Document
    {
        void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
            WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item,
            bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr);
    }

    public interface Application
    {
        Documents Documents { get; }
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public class ApplicationClass : Application
    {
        private readonly Documents m_documents = new Documents();

        public Documents Documents
        {
            get { return m_documents; }
        }

        /// <summary>
        /// Does nothing here, where Word would quit the application.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }

    public class Documents
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Only FileName is used here: read-only, password, visibility and the other open
            // options that Word honours are ignored.
            string path = Convert.ToString(FileName);
            if (!File.Exists(path)) throw new FileNotFoundException("Word could not open the document", path);
            return new DocumentClass(Path.GetFullPath(path));
        }
    }

    class DocumentClass : Document
    {
        private readonly string m_path;

        public DocumentClass(string path)
        {
            m_path = path;
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
            WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item,
            bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr)
        {
            // ExportFormat, the range and the item and bookmark options are ignored: the output is
            // a PDF of the whole document even when XPS is asked for, unlike Word.
            string work = Path.Combine(Path.GetTempPath(), "TGWord" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("soffice", "-env:UserInstallation=file://" + work + "/profile --headless --convert-to pdf --outdir \"" + work + "\" \"" + m_path + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
                string pdf = Path.Combine(work, Path.GetFileNameWithoutExtension(m_path) + ".pdf");
                if (!File.Exists(pdf)) throw new IOException("the document could not be exported as PDF");
                File.Copy(pdf, OutputFileName, true);
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// Does nothing here, where Word closes the document.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }
}
