// Stand-in for FastReport (commercial report renderer, not served on NuGet):
// the exports the program uses. PDFExport draws no PDF: Report.Export writes
// the report as plain text to the file given. EmailExport sends nothing (no
// mail server here): SendEmail adds the message and the report's text to
// Correos/<address>.txt beside the program.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FastReport.Export
{
    public class ExportBase
    {
        // El fichero que escribio el ultimo Report.Export con esta exportacion.
        internal string Fichero;
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
    }
}

namespace FastReport.Export.Email
{
    public class EmailSettings
    {
        public string Address { get; set; }
        public string UserName { get; set; }
        public bool EnableSSL { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }

    public class EmailExport
    {
        public EmailExport()
        {
            Account = new EmailSettings();
        }

        public EmailSettings Account { get; private set; }
        public string Address { get; set; }
        public string Subject { get; set; }
        public string MessageBody { get; set; }
        public ExportBase Export { get; set; }

        public void SendEmail(Report report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("De: " + Account.Address + " (" + Account.UserName + ")");
            sb.AppendLine("Servidor: " + Account.Host + ":" + Account.Port.ToString(CultureInfo.InvariantCulture) + (Account.EnableSSL ? " SSL" : ""));
            sb.AppendLine("Para: " + Address);
            sb.AppendLine("Asunto: " + Subject);
            sb.AppendLine("Mensaje: " + MessageBody);
            // FastReport's SendEmail runs Export itself for the attachment; this stub only names
            // the file an earlier Report.Export wrote.
            if (Export != null && Export.Fichero != null) sb.AppendLine("Adjunto: " + Path.GetFileName(Export.Fichero));
            sb.Append(report.ComoTexto());
            string destino = string.IsNullOrWhiteSpace(Address) ? "sin-destinatario" : Report.NombreDeFichero(Address);
            Report.Anotar(Path.Combine(AppContext.BaseDirectory, "Correos", destino + ".txt"), sb.ToString());
        }
    }
}
