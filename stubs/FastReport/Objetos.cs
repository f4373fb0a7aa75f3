// Stand-in for FastReport (commercial report renderer, not served on NuGet):
// the report objects the program walks: pages, bands, text and picture objects.
// Positions and sizes are in pixels (96 per inch), paper sizes in millimetres.
// No GDI object is made here: Image and Font are only held for the caller.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using FastReport.Data;

namespace FastReport
{
    public enum HorzAlign
    {
        Left,
        Center,
        Right,
        Justify
    }

    public class Base
    {
        public string Name { get; set; }

        public Base Parent { get; internal set; }

        // Los hijos directos: bandas de una pagina, objetos de una banda.
        internal virtual IEnumerable<Base> Hijos
        {
            get { return new Base[0]; }
        }

        internal IEnumerable<Base> Descendientes()
        {
            foreach (Base hijo in Hijos)
            {
                yield return hijo;
                foreach (Base nieto in hijo.Descendientes())
                    yield return nieto;
            }
        }
    }

    public class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public RectangleF Bounds
        {
            get { return new RectangleF(Left, Top, Width, Height); }
            set
            {
                Left = value.Left;
                Top = value.Top;
                Width = value.Width;
                Height = value.Height;
            }
        }

        // Arriba del todo en la pagina: la propia posicion mas la de quien lo contiene.
        public float AbsTop
        {
            get
            {
                ComponentBase padre = Parent as ComponentBase;
                return padre == null ? Top : padre.AbsTop + Top;
            }
        }

        public float AbsBottom
        {
            get { return AbsTop + Height; }
        }

        // Una copia suelta del objeto, sin padre, para la pagina montada.
        internal virtual ComponentBase Copiar()
        {
            ComponentBase copia = (ComponentBase)MemberwiseClone();
            copia.Parent = null;
            return copia;
        }
    }

    public class ReportComponentBase : ComponentBase
    {
        public ReportComponentBase()
        {
            Visible = true;
        }

        public bool Visible { get; set; }
    }

    public class TextObject : ReportComponentBase
    {
        public TextObject()
        {
            Text = "";
            WordWrap = true;
        }

        public string Text { get; set; }
        public Font Font { get; set; }
        public HorzAlign HorzAlign { get; set; }
        public bool WordWrap { get; set; }
    }

    public class PictureObject : ReportComponentBase
    {
        public Image Image { get; set; }

#if WINDOWS
        // Se guarda como numero para que cargar la clase no necesite WinForms.
        private int modo;

        public System.Windows.Forms.PictureBoxSizeMode SizeMode
        {
            get { return (System.Windows.Forms.PictureBoxSizeMode)modo; }
            set { modo = (int)value; }
        }
#endif
    }

    // Los objetos de una banda; cada uno que entra pasa a tener la banda por padre.
    public class ObjectCollection : Collection<Base>
    {
        private readonly Base propietario;

        internal ObjectCollection(Base propietario)
        {
            this.propietario = propietario;
        }

        protected override void InsertItem(int index, Base item)
        {
            item.Parent = propietario;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Base item)
        {
            item.Parent = propietario;
            base.SetItem(index, item);
        }
    }

    public class BandBase : ReportComponentBase
    {
        public BandBase()
        {
            Objects = new ObjectCollection(this);
        }

        public ObjectCollection Objects { get; private set; }

        internal override IEnumerable<Base> Hijos
        {
            get { return Objects; }
        }

        internal override ComponentBase Copiar()
        {
            BandBase copia = (BandBase)base.Copiar();
            copia.Objects = new ObjectCollection(copia);
            foreach (Base b in Objects)
            {
                ComponentBase c = b as ComponentBase;
                if (c != null) copia.Objects.Add(c.Copiar());
            }
            return copia;
        }
    }

    public class ReportTitleBand : BandBase
    {
    }

    public class PageFooterBand : BandBase
    {
    }

    public class OverlayBand : BandBase
    {
    }

    public class DataBand : BandBase
    {
        // El nombre de la fuente de datos que declara el .frx.
        internal string NombreFuente;

        public DataSourceBase DataSource
        {
            get
            {
                for (Base p = Parent; p != null; p = p.Parent)
                {
                    Report informe = p as Report;
                    if (informe != null) return informe.BuscarFuente(NombreFuente);
                }
                return null;
            }
        }
    }

    public class PageBase : Base
    {
    }

    public class ReportPage : PageBase
    {
        private readonly List<BandBase> bandas = new List<BandBase>();

        public ReportPage()
        {
            PaperWidth = 210;
            PaperHeight = 297;
            LeftMargin = 10;
            RightMargin = 10;
            TopMargin = 10;
            BottomMargin = 10;
        }

        public float PaperWidth { get; set; }
        public float PaperHeight { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }

        public ReportTitleBand ReportTitle
        {
            get
            {
                foreach (BandBase b in bandas)
                    if (b is ReportTitleBand) return (ReportTitleBand)b;
                return null;
            }
            set
            {
                int sitio = bandas.FindIndex(b => b is ReportTitleBand);
                if (sitio >= 0) bandas.RemoveAt(sitio);
                if (value == null) return;
                value.Parent = this;
                bandas.Insert(sitio >= 0 ? sitio : 0, value);
            }
        }

        // Todo lo que cuelga de la pagina: las bandas y los objetos de cada una.
        public IEnumerable<Base> AllObjects
        {
            get { return new List<Base>(Descendientes()); }
        }

        internal List<BandBase> Bandas
        {
            get { return bandas; }
        }

        internal void AnadirBanda(BandBase banda)
        {
            banda.Parent = this;
            bandas.Add(banda);
        }

        internal override IEnumerable<Base> Hijos
        {
            get { return bandas; }
        }
    }
}
