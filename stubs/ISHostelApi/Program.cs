// ISHostelApi: plain stand-in for the local ISHostel API (the ISHostelApi Windows service) that
// DorriTix asks for the comandero details (ComanderoLan, shown by PComandero). Only the two
// comandero endpoints; no comandero itself is served. Everything is worked out from this
// machine's LAN address (first non-loopback IPv4 that is up, else 127.0.0.1) and the port.
//
// Start:  dotnet run --project stubs/ISHostelApi -- <puerto> [carpeta_apk]
// carpeta_apk: folder where the comandero .apk files are kept (in production C:\ISHOSTEL\apk);
// the newest .apk there is reported in "apk", otherwise "apk" is null.
//
// Endpoints:
//   GET /comandero/info                -> {"ip","puerto","url":"http://<ip>:<puerto>/comandero","apk":{"nombre","bytes"}|null}
//   GET /comandero/qr.png?escala=N     -> PNG of the QR of that url, N pixels per module (default 10)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using QRCoder;

int puerto;
if (args.Length < 1 || !int.TryParse(args[0], out puerto) || puerto <= 0 || puerto > 65535)
{
    Console.Error.WriteLine("Uso: ISHostelApi <puerto> [carpeta_apk]");
    return 2;
}
string carpetaApk = args.Length > 1 ? args[1] : null;

var app = WebApplication.CreateBuilder().Build();

app.MapGet("/comandero/info", () =>
{
    string ip = IpDeLaRed();
    FileInfo apk = UltimaApk(carpetaApk);
    return Results.Json(new
    {
        ip = ip,
        puerto = puerto,
        url = UrlDelComandero(ip, puerto),
        apk = apk == null ? null : new { nombre = apk.Name, bytes = apk.Length }
    });
});

app.MapGet("/comandero/qr.png", (HttpRequest peticion) =>
{
    int escala;
    if (!int.TryParse(peticion.Query["escala"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out escala))
        escala = 10;

    using (var generador = new QRCodeGenerator())
    using (QRCodeData datos = generador.CreateQrCode(UrlDelComandero(IpDeLaRed(), puerto), QRCodeGenerator.ECCLevel.M))
    {
        return Results.Bytes(new PngByteQRCode(datos).GetGraphic(escala), "image/png");
    }
});

app.Run("http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture));
return 0;

static string UrlDelComandero(string ip, int puerto)
{
    return "http://" + ip + ":" + puerto.ToString(CultureInfo.InvariantCulture) + "/comandero";
}

// La primera IPv4 de una interfaz en marcha que no sea la de bucle local.
static string IpDeLaRed()
{
    foreach (NetworkInterface red in NetworkInterface.GetAllNetworkInterfaces())
    {
        if (red.OperationalStatus != OperationalStatus.Up || red.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
        foreach (UnicastIPAddressInformation d in red.GetIPProperties().UnicastAddresses)
            if (d.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(d.Address))
                return d.Address.ToString();
    }
    return "127.0.0.1";
}

static FileInfo UltimaApk(string carpeta)
{
    if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) return null;
    return new DirectoryInfo(carpeta).GetFiles("*.apk").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
}
