// Stand-in for DevExpress RichEdit (DevExpress.XtraRichEdit), which no registry here serves.
// The members the installer calls; it works on the RTF text alone, with no window.
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public class RichEditDocumentServer
    {
        public RichEditOptions Options { get; } = new RichEditOptions();

        public Document Document { get; } = new Document();
    }

    public class RichEditControl : RichEditDocumentServer
    {
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }
    }

    public class RichEditOptions
    {
        public ExportOptions Export { get; } = new ExportOptions();
    }

    public class ExportOptions
    {
        public RtfExportOptions Rtf { get; } = new RtfExportOptions();
    }

    public class RtfExportOptions
    {
        public bool ExportTheme { get; set; }
    }
}
