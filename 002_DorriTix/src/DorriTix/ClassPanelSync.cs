using Newtonsoft.Json;
using System;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DorriTix
{
    // ==================================================================
    //  Envío (PUSH) al panel de gestión de los cierres de caja y las
    //  ventas de las últimas 24 horas, como JSON, cada vez que lo pide
    //  el temporizador de la pantalla principal. El panel guarda por
    //  SHIFT_ID / ORDER_ID, así que reenviar una fila no la duplica.
    //  Un fallo no se avisa: se reintenta en el siguiente tic.
    // ==================================================================
    public class ClassPanelSync
    {
        private HttpClient NuevoCliente()
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(ParametersClass.URLPanel.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(ParametersClass.ApiKeyPanel))
                client.DefaultRequestHeaders.Add("x-api-key", ParametersClass.ApiKeyPanel);
            return client;
        }

        /// <summary>Cierres de caja hechos en las últimas 24 horas → POST api/panel/cierres.</summary>
        public void PushCierres(SQLClassFB fb)
        {
            DataTable t = fb.LoadTableQuieto(
                "SELECT SHIFT_ID, SHIFT_DATE, SHIFT_START, SHIFT_END, STARTED_BY, ENDED_BY," +
                "       FONDO, TOTAL_EFEC, TOTAL_VISA, TOTAL, MONTO_RETIRO, MONTO_REAL, MONTO_TEORICO, DIFERENCIA" +
                "  FROM SHIFTS WHERE SHIFT_END IS NOT NULL AND SHIFT_END >= '" + Desde() + "'" +
                " ORDER BY SHIFT_ID");
            Enviar("cierres", t);
        }

        /// <summary>Ventas cobradas en las últimas 24 horas → POST api/panel/ventas.</summary>
        public void PushVentas(SQLClassFB fb)
        {
            DataTable t = fb.LoadTableQuieto(
                "SELECT ORDER_ID, ORDER_NO, ORDER_DATE, ORDER_TYPE, TOTAL, TIPO_PAGO, SHIFT_NO" +
                "  FROM VENTA_CABECERA WHERE ORDER_COMPLETED = 1 AND ORDER_CANCELED = 0" +
                "   AND ORDER_DATE >= '" + Desde() + "'" +
                " ORDER BY ORDER_ID");
            Enviar("ventas", t);
        }

        private static string Desde()
        {
            return DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private void Enviar(string endpoint, DataTable filas)
        {
            if (filas == null || string.IsNullOrWhiteSpace(ParametersClass.URLPanel)) return;
            string json = JsonConvert.SerializeObject(filas);
            using (HttpClient client = NuevoCliente())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/panel/" + endpoint);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                client.SendAsync(request).Wait();
            }
        }
    }
}
