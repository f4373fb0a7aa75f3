// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// PDF export of a grid's visible rows, handed on to PDFsharp: one line of text per row.
using System.Data;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace DevExpress.Xpf.Grid
{
    internal static class ExportacionPdf
    {
        internal static void Guardar(string ruta, DataTable tabla)
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            var doc = new PdfDocument();
            var letra = new XFont("Arial", 9);
            XGraphics g = null;
            double y = 0;
            var lineas = new[] { string.Join(" | ", tabla.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) }
                .Concat(tabla.Rows.Cast<DataRow>().Select(f => string.Join(" | ", f.ItemArray)));
            foreach (string linea in lineas)
            {
                if (g == null || y > doc.Pages[doc.PageCount - 1].Height.Point - 40)
                {
                    g?.Dispose();
                    g = XGraphics.FromPdfPage(doc.AddPage());
                    y = 40;
                }
                g.DrawString(linea, letra, XBrushes.Black, 30, y);
                y += 14;
            }
            g?.Dispose();
            doc.Save(ruta);
        }
    }
}
