// Stand-in for FastReport (commercial report renderer, not served on NuGet).
// Load reads the .frx XML (pages, bands, objects, parameters, data sources) so
// they can be found by name; Prepare builds one prepared page per report page
// with the data bands repeated per registered row; Print, Show and Export draw
// no layout: they write the report's name, printer, copies, parameter values
// and registered rows as plain text (Print and Show to Impresiones/ beside the
// program, Export to the file given).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;
using FastReport.Preview;
using FastReport.Utils;

namespace FastReport
{
    /// <summary>
    /// Load must run first: it replaces the pages, parameters and dictionary data sources, and
    /// empties the prepared pages. After that, SetParameterValue and RegisterData supply values by
    /// name, adding a parameter or source when none matches. Prepare builds its pages from those
    /// values without doing any real layout, and Print, Show and Export ignore the prepared pages
    /// and write the text from ComoTexto.
    /// </summary>
    public class PrintSettings
    {
        public PrintSettings()
        {
            Copies = 1;
            Printer = "";
            ShowDialog = true;
        }

        public int Copies { get; set; }
        public string Printer { get; set; }
        public bool ShowDialog { get; set; }
    }

    public class Report : Base
    {
        private readonly List<DataSourceBase> fuentes = new List<DataSourceBase>();

        public Report()
        {
            Pages = new List<PageBase>();
            Parameters = new ParameterCollection();
            PrintSettings = new PrintSettings();
            PreparedPages = new PreparedPages();
        }

        public List<PageBase> Pages { get; private set; }
        public ParameterCollection Parameters { get; private set; }
        public PrintSettings PrintSettings { get; private set; }
        public PreparedPages PreparedPages { get; private set; }

        public void Load(string fileName)
        {
            string ruta = RutaLocal(fileName);
            XDocument doc = XDocument.Load(ruta);

            Pages.Clear();
            Parameters.Clear();
            fuentes.Clear();
            PreparedPages.Limpiar();
            Name = Path.GetFileNameWithoutExtension(ruta);

            foreach (XElement el in doc.Root.Elements())
            {
                if (el.Name.LocalName == "Dictionary") LeerDiccionario(el);
                else if (el.Name.LocalName == "ReportPage") Pages.Add(LeerPagina(el));
            }
        }

        public Base FindObject(string name)
        {
            foreach (PageBase pagina in Pages)
            {
                if (pagina.Name == name) return pagina;
                foreach (Base b in pagina.Descendientes())
                    if (b.Name == name) return b;
            }
            return null;
        }

        public void SetParameterValue(string complexName, object value)
        {
            Parameter p = Parameters.FindByName(complexName);
            if (p == null)
            {
                p = new Parameter(complexName);
                Parameters.Add(p);
            }
            p.Value = value;
        }

        public void RegisterData(DataTable data, string name)
        {
            DataSourceBase fuente = BuscarFuente(name);
            if (fuente == null)
            {
                fuente = new DataSourceBase();
                fuente.Name = name;
                fuente.Referencia = name;
                fuentes.Add(fuente);
            }
            fuente.Tabla = data;
            fuente.Registrada = true;
        }

        // Una pagina montada por cada pagina del informe, todas las bandas una
        // debajo de otra (las de datos una vez por fila) y los pies al final del papel.
        public void Prepare()
        {
            PreparedPages.Limpiar();
            Dictionary<DataSourceBase, DataRow> filaActual = new Dictionary<DataSourceBase, DataRow>();
            foreach (DataSourceBase f in fuentes)
            {
                f.Init();
                if (f.RowCount > 0) filaActual[f] = f.Fila(0);
            }

            foreach (PageBase pb in Pages)
            {
                ReportPage pagina = pb as ReportPage;
                if (pagina == null) continue;

                ReportPage montada = new ReportPage();
                montada.Name = pagina.Name;
                montada.Parent = this;
                montada.PaperWidth = pagina.PaperWidth;
                montada.PaperHeight = pagina.PaperHeight;
                montada.LeftMargin = pagina.LeftMargin;
                montada.RightMargin = pagina.RightMargin;
                montada.TopMargin = pagina.TopMargin;
                montada.BottomMargin = pagina.BottomMargin;

                float fondo = (pagina.PaperHeight - pagina.TopMargin - pagina.BottomMargin) * Units.Millimeters;
                float y = 0;
                foreach (BandBase banda in pagina.Bandas)
                {
                    if (!banda.Visible) continue;
                    if (banda is PageFooterBand || banda is OverlayBand)
                    {
                        Montar(montada, banda, fondo - banda.Height, filaActual);
                        continue;
                    }
                    DataBand datos = banda as DataBand;
                    DataSourceBase fuente = datos == null ? null : datos.DataSource;
                    if (fuente == null)
                    {
                        Montar(montada, banda, y, filaActual);
                        y += banda.Height;
                        continue;
                    }
                    for (int i = 0; i < fuente.RowCount; i++)
                    {
                        filaActual[fuente] = fuente.Fila(i);
                        Montar(montada, banda, y, filaActual);
                        y += banda.Height;
                    }
                }
                PreparedPages.Anadir(montada);
            }
        }

        /// <summary>
        /// This stub ignores ShowDialog and prints nothing: Copies is only written into the text,
        /// which is appended to a file named after the printer. FastReport sends the prepared
        /// report to the printer and shows the print dialog when ShowDialog is true.
        /// </summary>
        public void Print()
        {
            string impresora = string.IsNullOrWhiteSpace(PrintSettings.Printer) ? "predeterminada" : PrintSettings.Printer;
            Anotar(Path.Combine(AppContext.BaseDirectory, "Impresiones", NombreDeFichero(impresora) + ".txt"), ComoTexto());
        }

        // Sin ventana de vista previa: lo que se veria queda en Impresiones/VistaPrevia.txt.
        public void Show()
        {
            Anotar(Path.Combine(AppContext.BaseDirectory, "Impresiones", "VistaPrevia.txt"), ComoTexto());
        }

        /// <summary>
        /// The export object only receives the path here, and the file is always the plain-text
        /// dump. FastReport writes the format of the given export, such as PDF, from the prepared
        /// pages.
        /// </summary>
        public void Export(ExportBase export, string fileName)
        {
            string ruta = RutaLocal(fileName);
            string carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(ruta, ComoTexto(), Encoding.UTF8);
            export.Fichero = ruta;
        }

        internal DataSourceBase BuscarFuente(string nombre)
        {
            if (nombre == null) return null;
            foreach (DataSourceBase f in fuentes)
                if (f.Responde(nombre)) return f;
            return null;
        }

        // El informe como texto: nombre, impresora, copias, parametros y filas registradas.
        internal string ComoTexto()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Informe: " + Name);
            sb.AppendLine("Impresora: " + PrintSettings.Printer);
            sb.AppendLine("Copias: " + PrintSettings.Copies.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Parametros:");
            foreach (Parameter p in Parameters)
                sb.AppendLine("  " + p.Name + " = " + Texto(p.Value));
            foreach (DataSourceBase f in fuentes)
            {
                if (!f.Registrada) continue;
                if (f.Tabla == null)
                {
                    sb.AppendLine("Datos " + f.Name + ": sin tabla");
                    continue;
                }
                f.Init();
                sb.AppendLine("Datos " + f.Name + " (" + f.RowCount.ToString(CultureInfo.InvariantCulture) + " filas):");
                List<string> celdas = new List<string>();
                foreach (DataColumn c in f.Tabla.Columns) celdas.Add(c.ColumnName);
                sb.AppendLine("  " + string.Join(" | ", celdas));
                for (int i = 0; i < f.RowCount; i++)
                {
                    celdas.Clear();
                    foreach (object v in f.Fila(i).ItemArray) celdas.Add(Texto(v));
                    sb.AppendLine("  " + string.Join(" | ", celdas));
                }
            }
            return sb.ToString();
        }

        internal static void Anotar(string fichero, string texto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fichero));
            File.AppendAllText(fichero, texto, Encoding.UTF8);
        }

        internal static string NombreDeFichero(string nombre)
        {
            StringBuilder sb = new StringBuilder();
            string prohibidos = "\\/:*?\"<>|" + new string(Path.GetInvalidFileNameChars());
            foreach (char c in nombre.Trim())
                sb.Append(prohibidos.IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
            return sb.ToString();
        }

        // El programa escribe las rutas con '\': fuera de Windows se pasan a '/'.
        private static string RutaLocal(string ruta)
        {
            return Path.DirectorySeparatorChar == '\\' ? ruta : ruta.Replace('\\', '/');
        }

        private static string Texto(object valor)
        {
            if (valor == null || valor == DBNull.Value) return "";
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }

        // Copia la banda en la pagina montada, sin lo oculto y con los textos rellenos.
        private void Montar(ReportPage montada, BandBase banda, float top, Dictionary<DataSourceBase, DataRow> filas)
        {
            BandBase copia = (BandBase)banda.Copiar();
            copia.Top = top;
            for (int i = copia.Objects.Count - 1; i >= 0; i--)
            {
                ReportComponentBase rc = copia.Objects[i] as ReportComponentBase;
                if (rc != null && !rc.Visible)
                {
                    copia.Objects.RemoveAt(i);
                    continue;
                }
                TextObject texto = copia.Objects[i] as TextObject;
                if (texto != null) texto.Text = Rellenar(texto.Text, filas);
            }
            montada.AnadirBanda(copia);
        }

        // Cambia cada [Parametro] y [Fuente.Columna] por su valor; lo demas queda igual.
        private string Rellenar(string texto, Dictionary<DataSourceBase, DataRow> filas)
        {
            return Regex.Replace(texto ?? "", @"\[([^\[\]]+)\]", m =>
            {
                string nombre = m.Groups[1].Value.Trim();
                Parameter p = Parameters.FindByName(nombre);
                if (p != null) return Texto(p.Value);
                int punto = nombre.IndexOf('.');
                if (punto <= 0) return m.Value;
                DataSourceBase f = BuscarFuente(nombre.Substring(0, punto));
                string columna = nombre.Substring(punto + 1);
                DataRow fila;
                if (f != null && filas.TryGetValue(f, out fila) && fila.Table.Columns.Contains(columna))
                    return Texto(fila[columna]);
                return m.Value;
            });
        }

        private void LeerDiccionario(XElement diccionario)
        {
            foreach (XElement el in diccionario.Descendants())
            {
                if (el.Name.LocalName == "Parameter")
                {
                    Parameters.Add(new Parameter(Atributo(el, "Name")));
                }
                else if (el.Name.LocalName.EndsWith("DataSource", StringComparison.Ordinal))
                {
                    DataSourceBase f = new DataSourceBase();
                    f.Name = Atributo(el, "Name");
                    f.Referencia = Atributo(el, "ReferenceName");
                    fuentes.Add(f);
                }
            }
        }

        private ReportPage LeerPagina(XElement el)
        {
            ReportPage pagina = new ReportPage();
            pagina.Name = Atributo(el, "Name");
            pagina.Parent = this;
            pagina.PaperWidth = Numero(el, "PaperWidth", pagina.PaperWidth);
            pagina.PaperHeight = Numero(el, "PaperHeight", pagina.PaperHeight);
            pagina.LeftMargin = Numero(el, "LeftMargin", pagina.LeftMargin);
            pagina.RightMargin = Numero(el, "RightMargin", pagina.RightMargin);
            pagina.TopMargin = Numero(el, "TopMargin", pagina.TopMargin);
            pagina.BottomMargin = Numero(el, "BottomMargin", pagina.BottomMargin);

            foreach (XElement elBanda in el.Elements())
            {
                BandBase banda = NuevaBanda(elBanda.Name.LocalName);
                if (banda == null) continue;
                LeerComponente(banda, elBanda);
                DataBand datos = banda as DataBand;
                if (datos != null) datos.NombreFuente = Atributo(elBanda, "DataSource");
                foreach (XElement elObjeto in elBanda.Elements())
                {
                    ReportComponentBase objeto = NuevoObjeto(elObjeto);
                    if (objeto == null) continue;
                    LeerComponente(objeto, elObjeto);
                    banda.Objects.Add(objeto);
                }
                pagina.AnadirBanda(banda);
            }
            return pagina;
        }

        private static BandBase NuevaBanda(string tipo)
        {
            switch (tipo)
            {
                case "ReportTitleBand": return new ReportTitleBand();
                case "DataBand": return new DataBand();
                case "PageFooterBand": return new PageFooterBand();
                case "OverlayBand": return new OverlayBand();
            }
            return tipo.EndsWith("Band", StringComparison.Ordinal) ? new BandBase() : null;
        }

        private static ReportComponentBase NuevoObjeto(XElement el)
        {
            switch (el.Name.LocalName)
            {
                case "TextObject":
                    TextObject texto = new TextObject();
                    texto.Text = Atributo(el, "Text") ?? "";
                    texto.WordWrap = Logico(el, "WordWrap", true);
                    HorzAlign alineado;
                    if (Enum.TryParse(Atributo(el, "HorzAlign"), out alineado)) texto.HorzAlign = alineado;
                    return texto;
                case "PictureObject":
                    return new PictureObject();
            }
            return el.Name.LocalName.EndsWith("Object", StringComparison.Ordinal) ? new ReportComponentBase() : null;
        }

        private static void LeerComponente(ReportComponentBase c, XElement el)
        {
            c.Name = Atributo(el, "Name");
            c.Left = Numero(el, "Left", 0);
            c.Top = Numero(el, "Top", 0);
            c.Width = Numero(el, "Width", 0);
            c.Height = Numero(el, "Height", 0);
            c.Visible = Logico(el, "Visible", true);
        }

        private static string Atributo(XElement el, string nombre)
        {
            XAttribute a = el.Attribute(nombre);
            return a == null ? null : a.Value;
        }

        private static float Numero(XElement el, string nombre, float porDefecto)
        {
            float valor;
            string texto = Atributo(el, nombre);
            return texto != null && float.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor) ? valor : porDefecto;
        }

        private static bool Logico(XElement el, string nombre, bool porDefecto)
        {
            bool valor;
            string texto = Atributo(el, nombre);
            return texto != null && bool.TryParse(texto, out valor) ? valor : porDefecto;
        }
    }
}

namespace FastReport.Utils
{
    public static class Units
    {
        // Los informes se miden en pixeles de 96 por pulgada.
        public const float Millimeters = 96f / 25.4f;
    }
}

namespace FastReport.Preview
{
    public class PreparedPages
    {
        private readonly List<ReportPage> paginas = new List<ReportPage>();

        public int Count
        {
            get { return paginas.Count; }
        }

        public ReportPage GetPage(int index)
        {
            return paginas[index];
        }

        internal void Anadir(ReportPage pagina)
        {
            paginas.Add(pagina);
        }

        internal void Limpiar()
        {
            paginas.Clear();
        }
    }
}
