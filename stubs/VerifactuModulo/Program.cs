// VerifactuModulo: small working replacement of the Verifactu module that DorriTix talks to
// (VerifactuCliente, driven by VerifactuTPV). Not the real module: it sends nothing to the AEAT.
// It keeps in memory every record by serie and numero, chains the huella (SHA-256 over the
// record's fields and the previous record's huella, upper-case hex), and builds url_qr and
// qr_png (PNG, 8 px per module, 4-module quiet zone, as VerifactuQr assumes) from the issuer's
// NIF and the invoice's number, date and total.
//
// Start:  dotnet run --project stubs/VerifactuModulo -- <puerto> <nif_emisor> [verifactu|preparado]
// The third argument is the mode /salud reports; "verifactu" (the default) is a module that
// seals, the one VerifactuCliente expects: anything but "preparado" is taken as verifactu,
// and in "preparado" the ticket prints without waiting for a seal. In "preparado" this module
// still keeps and chains the records, but answers imprimir_qr false.
//
// Endpoints (as VerifactuCliente calls them):
//   GET  /salud                          -> {"modo":...}
//   POST /sellar   {serie,numero,fecha,tipo_factura,cuota_total,importe_total,...,desglose:[...]}
//   POST /anular   {serie,numero,fecha}
//   GET  /registro?serie=..&numero=..    -> {"consta":..,"anulado":.., + the seal as /sellar gives it}
// /sellar and /anular answer 200 with "huella" (and "ya_estaba" on a repeat); errors answer a
// 4xx status with {"error":"..."}; an /anular of a record never sealed says "nunca se selló".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;

const string UrlValidacion = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";

int puerto;
if (args.Length < 2 || !int.TryParse(args[0], out puerto) || puerto <= 0 || puerto > 65535 || args[1].Trim().Length == 0)
{
    Console.Error.WriteLine("Uso: VerifactuModulo <puerto> <nif_emisor> [verifactu|preparado]");
    return 2;
}
string nif = args[1].Trim().ToUpperInvariant();
string modo = args.Length > 2 ? args[2].Trim().ToLowerInvariant() : "verifactu";
if (modo != "verifactu" && modo != "preparado")
{
    Console.Error.WriteLine("Modo desconocido: " + modo + " (verifactu o preparado)");
    return 2;
}

var registros = new Dictionary<string, Registro>();
string ultimaHuella = "";
object cerrojo = new object();

var builder = WebApplication.CreateBuilder();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

app.MapGet("/salud", () => Results.Json(new { modo = modo }));

app.MapPost("/sellar", async (HttpRequest peticion) =>
{
    JsonElement cuerpo;
    string error = LeerCuerpo(await new StreamReader(peticion.Body, Encoding.UTF8).ReadToEndAsync(), out cuerpo);
    string serie = Texto(cuerpo, "serie"), numero = Texto(cuerpo, "numero"), tipoFactura = Texto(cuerpo, "tipo_factura");
    if (error != null) return Fallo(400, error);

    lock (cerrojo)
    {
        Registro previo;
        if (registros.TryGetValue(Clave(serie, numero), out previo))
        {
            if (previo.Anulado) return Fallo(409, "La factura " + numero + " de la serie " + serie + " consta anulada");
            return Results.Json(Respuesta(previo, previo.Huella, true, "alta"));
        }

        var r = new Registro
        {
            Numero = numero,
            Fecha = Texto(cuerpo, "fecha"),
            TipoFactura = tipoFactura,
            CuotaTotal = Texto(cuerpo, "cuota_total"),
            ImporteTotal = Texto(cuerpo, "importe_total"),
            ImprimirQr = modo == "verifactu"
        };
        r.Generado = Ahora();
        r.Huella = Sha256("IDEmisorFactura=" + nif + "&NumSerieFactura=" + r.Numero + "&FechaExpedicionFactura=" + r.Fecha
            + "&TipoFactura=" + r.TipoFactura + "&CuotaTotal=" + r.CuotaTotal + "&ImporteTotal=" + r.ImporteTotal
            + "&Huella=" + ultimaHuella + "&FechaHoraHusoGenRegistro=" + r.Generado);
        r.UrlQr = UrlValidacion + "?nif=" + Uri.EscapeDataString(nif) + "&numserie=" + Uri.EscapeDataString(r.Numero)
            + "&fecha=" + Uri.EscapeDataString(r.Fecha) + "&importe=" + Uri.EscapeDataString(r.ImporteTotal);
        r.QrPng = "data:image/png;base64," + Convert.ToBase64String(Qr(r.UrlQr));
        ultimaHuella = r.Huella;
        registros[Clave(serie, numero)] = r;
        Console.WriteLine("sellada " + serie + " " + numero + " " + r.Huella);
        return Results.Json(Respuesta(r, r.Huella, false, "alta"));
    }
});

app.MapPost("/anular", async (HttpRequest peticion) =>
{
    JsonElement cuerpo;
    string error = LeerCuerpo(await new StreamReader(peticion.Body, Encoding.UTF8).ReadToEndAsync(), out cuerpo);
    string serie = Texto(cuerpo, "serie"), numero = Texto(cuerpo, "numero");
    if (error != null) return Fallo(400, error);

    lock (cerrojo)
    {
        Registro r;
        if (!registros.TryGetValue(Clave(serie, numero), out r))
            return Fallo(404, "La factura " + numero + " de la serie " + serie + " nunca se selló: no hay registro que anular");
        if (r.Anulado) return Results.Json(Respuesta(r, r.HuellaAnulacion, true, "anulacion"));

        string generado = Ahora();
        r.HuellaAnulacion = Sha256("IDEmisorFacturaAnulada=" + nif + "&NumSerieFacturaAnulada=" + r.Numero
            + "&FechaExpedicionFacturaAnulada=" + r.Fecha + "&Huella=" + ultimaHuella + "&FechaHoraHusoGenRegistro=" + generado);
        r.Anulado = true;
        ultimaHuella = r.HuellaAnulacion;
        Console.WriteLine("anulada " + serie + " " + numero + " " + r.HuellaAnulacion);
        return Results.Json(Respuesta(r, r.HuellaAnulacion, false, "anulacion"));
    }
});

app.MapGet("/registro", (HttpRequest peticion) =>
{
    string serie = peticion.Query["serie"].ToString().Trim(), numero = peticion.Query["numero"].ToString().Trim();
    lock (cerrojo)
    {
        Registro r;
        if (!registros.TryGetValue(Clave(serie, numero), out r)) return Results.Json(new { consta = false, anulado = false });
        return Results.Json(new
        {
            consta = true,
            anulado = r.Anulado,
            tipo = "alta",
            tipo_factura = r.TipoFactura,
            huella = r.Huella,
            imprimir_qr = r.ImprimirQr,
            url_qr = r.UrlQr,
            qr_png = r.QrPng
        });
    }
});

app.Run("http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture));
return 0;

// La contestacion del /sellar y del /anular: la forma que lee VerifactuRespuesta.
static object Respuesta(Registro r, string huella, bool yaEstaba, string tipo)
{
    bool alta = tipo == "alta";
    return new
    {
        huella = huella,
        imprimir_qr = alta && r.ImprimirQr,
        url_qr = r.UrlQr,
        qr_png = alta ? r.QrPng : null,
        ya_estaba = yaEstaba,
        tipo = tipo,
        tipo_factura = r.TipoFactura
    };
}

static IResult Fallo(int codigo, string error)
{
    return Results.Json(new { error = error }, (JsonSerializerOptions)null, null, codigo);
}

// El cuerpo como objeto JSON; el texto del error si no lo es.
static string LeerCuerpo(string texto, out JsonElement cuerpo)
{
    cuerpo = default(JsonElement);
    try
    {
        cuerpo = JsonDocument.Parse(texto).RootElement;
    }
    catch (Exception)
    {
        return "el cuerpo no es JSON";
    }
    return cuerpo.ValueKind == JsonValueKind.Object ? null : "el cuerpo tiene que ser un objeto JSON";
}

static string Texto(JsonElement obj, string nombre)
{
    JsonElement v;
    if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(nombre, out v)) return null;
    if (v.ValueKind == JsonValueKind.String) return v.GetString().Trim();
    if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
    return null;
}

static string Clave(string serie, string numero)
{
    return serie + "\n" + numero;
}

static string Ahora()
{
    return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}

static string Sha256(string texto)
{
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
}

// PNG del QR: 8 px por modulo y los 4 modulos de margen que pone QRCoder.
static byte[] Qr(string texto)
{
    using (var generador = new QRCodeGenerator())
    using (QRCodeData datos = generador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M))
    {
        return new PngByteQRCode(datos).GetGraphic(8);
    }
}

class Registro
{
    public string Numero;
    public string Fecha;
    public string TipoFactura;
    public string CuotaTotal;
    public string ImporteTotal;
    public string Huella;
    public string Generado;
    public bool ImprimirQr;
    public string UrlQr;
    public string QrPng;
    public bool Anulado;
    public string HuellaAnulacion;
}
