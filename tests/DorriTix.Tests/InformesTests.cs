using System;
using System.Data;
using System.IO;
using FastReport;
using Xunit;

namespace DorriTix.Tests
{
    public class InformesTests
    {
        // El ticket de mesa como lo monta WpayNuevo (POS/WpayNuevo.xaml.cs:273-299): se carga el
        // RepOrderEatIn.frx que se entrega y se ajusta el alto.
        [Fact]
        public void PintarYFijarAlto_SobreElTicketDeMesa_EncuentraLoQuePideYFijaElAlto()
        {
            Report informe = new Report();
            // The report comes from the Reportes folder of the test output, so RepOrderEatIn.frx
            // has to be copied there with the build.
            informe.Load(Path.Combine(AppContext.BaseDirectory, "Reportes", "RepOrderEatIn.frx"));

            ReportPage pagina = (ReportPage)informe.Pages[0];

            DataTable filas = new DataTable();
            filas.Columns.Add("QTY", typeof(decimal));
            filas.Columns.Add("ITEM_DESCRIPTION", typeof(string));
            filas.Columns.Add("SUB_TOTAL", typeof(decimal));
            // 20 rows make the content taller than the declared 100 mm, so the height has to grow
            // rather than stay as it is.
            for (int i = 0; i < 20; i++)
                filas.Rows.Add(1m, "Caña", 2.5m);
            informe.RegisterData(filas, "Table");

            ImpresionTicket.PintarYFijarAlto(informe, 0, false);

            // Título 207,9 + 20 filas de 18,9 + resumen 75,6 + pie 18,9 = 680,4 px = 180,02 mm,
            // más los márgenes (2 + 2) y la pizca de 2 mm: más que los 100 mm declarados.
            Assert.Equal(186.02, pagina.PaperHeight, 2);
            // The parameter holds a boxed decimal: it must be unboxed as decimal before
            // converting, because unboxing straight to double throws.
            Assert.Equal(186.02, (double)(decimal)informe.Parameters.FindByName("altoticket").Value, 2);
            Assert.Equal(186.02, (double)(decimal)informe.Parameters.FindByName("nrofilas").Value, 2);
        }
    }
}
