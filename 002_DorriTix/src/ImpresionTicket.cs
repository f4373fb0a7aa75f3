using System;
using System.Collections.Generic;
using FastReport;
using FastReport.Data;
using FastReport.Utils;

namespace DorriTix
{
    /// <summary>
    /// Ajusta el alto del papel del ticket a lo que ocupa de verdad: se monta el
    /// informe sobre un papel de sobra y se mide donde acaba el contenido. Si eso
    /// no sale, se estima a partir de las bandas.
    /// </summary>
    public static class ImpresionTicket
    {
        public const double HOLGURA_POR_FILA = 3.0;

        /// <summary>
        /// Tall enough for the ticket to fit on one prepared page. If it still spills over, the
        /// measurement is dropped and the estimate is used.
        /// </summary>
        private const double PAPEL_DE_SOBRA_MM = 2000.0;
        /// <summary>
        /// Added below the measured bottom of the content.
        /// </summary>
        private const double UNA_PIZCA_MM = 2.0;

        /// <summary>
        /// El alto estimado: los margenes, las bandas fijas y las de datos tantas
        /// veces como filas tengan.
        /// </summary>
        public static double AltoNecesarioMm(IEnumerable<Banda> bandas, double margenesMm)
        {
            // With no bands there is only the margin height.
            if (bandas == null) return margenesMm;

            double alto = margenesMm;
            foreach (Banda b in bandas)
            {
                if (b.EsDeDatos)
                {
                    // A data band whose rows are unknown or zero still counts once.
                    int veces = b.Veces > 0 ? b.Veces : 1;
                    alto += veces * b.AltoMm * 4.0;
                }
                else
                {
                    alto += b.AltoMm;
                }
            }
            return alto;
        }

        /// <summary>
        /// El alto que se le da al papel: el declarado, o el necesario si es mayor.
        /// </summary>
        public static double AltoDelPapel(double necesarioMm, double declaradoMm)
        {
            // The paper never gets shorter than designed. Example: declared 200 mm and needed 150
            // mm gives 200 mm.
            return necesarioMm > declaradoMm ? necesarioMm : declaradoMm;
        }

        /// <summary>
        /// Pinta el bloque Verifactu en el ticket y ajusta el alto del papel.
        /// </summary>
        public static void PintarYFijarAlto(Report informe, int cantCar, bool parcial)
        {
            VerifactuTPV.PintarEnElTicket(informe);
            Medir(informe);
        }

        /// <summary>
        /// Lo mismo para una reimpresion.
        /// </summary>
        public static void PintarYFijarAltoReimpresion(Report informe, int cantCar, VerifactuTPV.Reimpresion reimpresion)
        {
            VerifactuTPV.PintarReimpresion(informe, reimpresion);
            Medir(informe);
        }

        // Solo el alto, sin pintar nada.
        public static void FijarAlto(Report informe)
        {
            Medir(informe);
        }

        private static void Medir(Report informe)
        {
            try
            {
                // Any failure here is logged and swallowed, so printing goes on with whatever
                // height was set up to that point.
                if (informe == null || informe.Pages.Count == 0) return;
                ReportPage pag = informe.Pages[0] as ReportPage;
                if (pag == null) return;

                double margenes = pag.TopMargin + pag.BottomMargin;

                double alto = AltoMontadoMm(informe, pag, margenes);
                // The trial run gives 0 on several pages, no measurable content or an error. In
                // those cases the height is estimated from the design bands.
                if (alto <= 0) alto = AltoNecesarioMm(BandasDe(pag), margenes);

                double papel = AltoDelPapel(alto, pag.PaperHeight);
                pag.PaperHeight = (float)papel;
                FijarParametros(informe, (decimal)papel);

                // The trial run left pages prepared on the 2000 mm paper. Preparing again replaces
                // them with pages on the final height.
                if (Montado(informe)) informe.Prepare();
            }
            catch (Exception ex)
            {
                VerifactuLog.Excepcion("midiendo el alto del ticket", ex);
            }
        }

        /// <summary>
        /// Monta el informe sobre un papel de sobra y devuelve hasta donde llega el
        /// contenido, con los margenes y una pizca; 0 si no sale en una sola pagina.
        /// </summary>
        private static double AltoMontadoMm(Report informe, ReportPage pagina, double margenes)
        {
            // The original height comes back in finally, whether the trial works, fails or throws.
            // Medir sets the final height afterwards.
            float original = pagina.PaperHeight;
            try
            {
                pagina.PaperHeight = (float)PAPEL_DE_SOBRA_MM;
                // The parameters take the trial height too while the trial run is prepared.
                FijarParametros(informe, (decimal)PAPEL_DE_SOBRA_MM);
                informe.Prepare();
                // Zero pages or more than one page gives nothing to measure.
                if (informe.PreparedPages.Count != 1) return 0;
                double fondo = FondoDelContenidoMm(informe.PreparedPages.GetPage(0));
                // Example: content ending at 120 mm with 10 mm of margins gives 120 + 10 + 2 = 132
                // mm.
                return fondo <= 0 ? 0 : fondo + margenes + UNA_PIZCA_MM;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                pagina.PaperHeight = original;
            }
        }

        /// <summary>
        /// El final del contenido de la pagina montada, mas el alto de los pies.
        /// </summary>
        private static double FondoDelContenidoMm(ReportPage montada)
        {
            double finBody = 0;
            double alturaPie = 0;
            // Footer and overlay bands sit at the foot of the 2000 mm page, so their position
            // would measure the spare paper. Only their height is added, and objects inside them
            // are skipped.
            foreach (Base b in montada.AllObjects)
            {
                BandBase pie = b as BandBase;
                if (pie != null && EsPie(pie))
                {
                    alturaPie += pie.Height;
                    continue;
                }
                ComponentBase cb = b as ComponentBase;
                if (cb == null || VaEnElPie(cb)) continue;
                if (cb.AbsBottom > finBody) finBody = cb.AbsBottom;
            }
            // Positions are in report units. Dividing by Units.Millimeters turns them into
            // millimetres.
            return (finBody + alturaPie) / Units.Millimeters;
        }

        private static bool EsPie(BandBase banda)
        {
            return banda is PageFooterBand || banda is OverlayBand;
        }

        private static bool VaEnElPie(Base obj)
        {
            // Walks every ancestor, so an object nested at any depth inside a footer is skipped.
            for (Base p = obj.Parent; p != null; p = p.Parent)
            {
                BandBase banda = p as BandBase;
                if (banda != null && EsPie(banda)) return true;
            }
            return false;
        }

        private static bool Montado(Report informe)
        {
            // Any exception counts as not prepared.
            try { return informe.PreparedPages.Count > 0; }
            catch (Exception) { return false; }
        }

        // Las bandas de la pagina, con su alto y, las de datos, sus filas.
        private static IEnumerable<Banda> BandasDe(ReportPage pagina)
        {
            List<Banda> bandas = new List<Banda>();
            foreach (Base el in pagina.AllObjects)
            {
                ComponentBase cb = el as ComponentBase;
                if (cb == null) continue;
                BandBase banda = el as BandBase;
                // Only bands are listed; other objects on the page don't count.
                if (banda == null) continue;
                bandas.Add(new Banda
                {
                    AltoMm = cb.Height / Units.Millimeters,
                    EsDeDatos = el is DataBand,
                    Veces = FilasDe(el as DataBand)
                });
            }
            return bandas;
        }

        // Las filas de la fuente de datos de la banda; 1 si no se pueden saber.
        private static int FilasDe(DataBand banda)
        {
            if (banda == null) return 1;
            try
            {
                DataSourceBase fuente = banda.DataSource;
                if (fuente == null) return 1;
                // Init loads the source so RowCount can be read. No source, zero rows or any error
                // count as 1.
                fuente.Init();
                return fuente.RowCount > 0 ? fuente.RowCount : 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static void FijarParametros(Report informe, decimal alto)
        {
            Poner(informe, "nrofilas", alto);
            Poner(informe, "altoticket", alto);
        }

        private static void Poner(Report informe, string nombre, decimal valor)
        {
            // The parameter is created on first use so the value has somewhere to go.
            if (informe.Parameters.FindByName(nombre) == null)
                informe.Parameters.Add(new Parameter(nombre));
            informe.SetParameterValue(nombre, valor);
        }

        public struct Banda
        {
            public double AltoMm;
            public int Veces;
            public bool EsDeDatos;
        }
    }
}
