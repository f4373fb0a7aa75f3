// ReservasApi: small working replacement, in memory, of the reservations API (POS_RESERVAS)
// that DorriTix reaches through ClassReservasAPI (DorriTix/APIReservas.cs), WConfigReservas
// (WConfigReservas.xaml.cs) and PReservas. Not the real service: it keeps one local's reservations,
// areas and tables while it runs, and starts with none.
//
// Start:  dotnet run --project stubs/ReservasApi -- <puerto> <api_key> [clave=valor ...]
// Optional config values: local_id, negocio_id, negocio, nombre, aforo, horaini, horafin
// (defaults 1, 1, "DorriTix", "Local", 0, "13:00:00", "24:00:00").
// Every request needs the header x-api-key equal to <api_key>, else 401.
//
// Endpoints (as ClassReservasAPI calls them, under <base>/):
//   GET  api/config                 -> [ {local_id, negocio_id, negocio, nombre, aforo, horaini, horafin} ]
//   GET  api/sync/time              -> {"ahora":"yyyy-MM-dd HH:mm:ss"}
//   GET  api/sync/reservas/{since}  -> [ the reservations with updated_at after since ("0" = all) ]
//   POST api/publicar/salon         {areas:[...], mesas:[...]} -> stored, answered with the counts
//   POST api/reserva                {area, fecha, nro_per, hora, horafin, nota, nombre, mobil, turno, fuente}
//                                   -> the stored reservation with its id and updated_at = now
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

const string FormatoHora = "yyyy-MM-dd HH:mm:ss";

int puerto;
if (args.Length < 2 || !int.TryParse(args[0], out puerto) || puerto <= 0 || puerto > 65535 || args[1].Trim().Length == 0)
{
    Console.Error.WriteLine("Uso: ReservasApi <puerto> <api_key> [local_id=1 negocio_id=1 negocio=.. nombre=.. aforo=.. horaini=HH:mm horafin=HH:mm]");
    return 2;
}
string apiKey = args[1].Trim();

var config = new Dictionary<string, string>
{
    { "local_id", "1" }, { "negocio_id", "1" }, { "negocio", "DorriTix" }, { "nombre", "Local" },
    { "aforo", "0" }, { "horaini", "13:00:00" }, { "horafin", "24:00:00" }
};
foreach (string a in args.Skip(2))
{
    int igual = a.IndexOf('=');
    string clave = igual > 0 ? a.Substring(0, igual).Trim() : "";
    if (!config.ContainsKey(clave))
    {
        Console.Error.WriteLine("Argumento desconocido: " + a);
        return 2;
    }
    config[clave] = a.Substring(igual + 1).Trim();
}
int localId = int.Parse(config["local_id"], CultureInfo.InvariantCulture);
int negocioId = int.Parse(config["negocio_id"], CultureInfo.InvariantCulture);
int aforo = int.Parse(config["aforo"], CultureInfo.InvariantCulture);

var reservas = new List<Dictionary<string, object>>();
var areas = new Dictionary<int, JsonElement>();
var mesas = new Dictionary<int, JsonElement>();
int ultimoId = 0;
object cerrojo = new object();

var builder = WebApplication.CreateBuilder();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

// La API-key identifica al local: sin ella, o con otra, 401.
app.Use(async (contexto, siguiente) =>
{
    if (contexto.Request.Headers["x-api-key"].ToString() != apiKey)
    {
        await Results.Json(new { error = "API-key no valida" }, (JsonSerializerOptions)null, null, 401).ExecuteAsync(contexto);
        return;
    }
    await siguiente(contexto);
});

app.MapGet("/api/config", () => Results.Json(new[]
{
    new
    {
        local_id = localId, negocio_id = negocioId, negocio = config["negocio"], nombre = config["nombre"],
        aforo = aforo, horaini = config["horaini"], horafin = config["horafin"]
    }
}));

app.MapGet("/api/sync/time", () => Results.Json(new { ahora = DateTime.Now.ToString(FormatoHora, CultureInfo.InvariantCulture) }));

// Las reservas tocadas despues de la marca; la marca es un updated_at anterior (o "0").
app.MapGet("/api/sync/reservas/{since}", (string since) =>
{
    lock (cerrojo)
    {
        var cambiadas = reservas.Where(r => string.CompareOrdinal((string)r["updated_at"], since) > 0)
                                .OrderBy(r => (string)r["updated_at"]).ThenBy(r => (int)r["id"]).ToList();
        return Results.Json(cambiadas);
    }
});

app.MapPost("/api/publicar/salon", async (HttpRequest peticion) =>
{
    JsonElement cuerpo;
    if (!LeerObjeto(await new StreamReader(peticion.Body).ReadToEndAsync(), out cuerpo))
        return Fallo("el cuerpo tiene que ser un objeto JSON");
    JsonElement listaAreas, listaMesas;
    if (!cuerpo.TryGetProperty("areas", out listaAreas) || listaAreas.ValueKind != JsonValueKind.Array)
        return Fallo("falta la lista areas");
    if (!cuerpo.TryGetProperty("mesas", out listaMesas) || listaMesas.ValueKind != JsonValueKind.Array)
        return Fallo("falta la lista mesas");
    foreach (JsonElement x in listaAreas.EnumerateArray().Concat(listaMesas.EnumerateArray()))
        if (Entero(x, "ext_id") == null) return Fallo("cada area y cada mesa necesita su ext_id");

    lock (cerrojo)
    {
        // El salon que se publica sustituye al anterior.
        areas.Clear();
        mesas.Clear();
        foreach (JsonElement a in listaAreas.EnumerateArray()) areas[Entero(a, "ext_id").Value] = a.Clone();
        foreach (JsonElement m in listaMesas.EnumerateArray()) mesas[Entero(m, "ext_id").Value] = m.Clone();
        return Results.Json(new { areas = areas.Count, mesas = mesas.Count });
    }
});

app.MapPost("/api/reserva", async (HttpRequest peticion) =>
{
    JsonElement c;
    if (!LeerObjeto(await new StreamReader(peticion.Body).ReadToEndAsync(), out c))
        return Fallo("el cuerpo tiene que ser un objeto JSON");
    DateTime fecha, hora, horafin = DateTime.MinValue;
    int? area = Entero(c, "area"), nroPer = Entero(c, "nro_per"), turno = Entero(c, "turno");
    if (!DateTime.TryParseExact(Texto(c, "fecha") ?? "", new[] { "yyyy-MM-dd", FormatoHora, "yyyy-MM-dd'T'HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
        return Fallo("fecha tiene que ser yyyy-MM-dd");
    fecha = fecha.Date;
    if (!LeerHora(Texto(c, "hora"), fecha, out hora)) return Fallo("hora tiene que ser HH:mm o yyyy-MM-dd HH:mm:ss");
    if (Texto(c, "horafin") != null && !LeerHora(Texto(c, "horafin"), fecha, out horafin))
        return Fallo("horafin tiene que ser HH:mm o yyyy-MM-dd HH:mm:ss");
    if (area == null || nroPer == null || nroPer.Value <= 0) return Fallo("faltan area o nro_per");
    if (string.IsNullOrEmpty(Texto(c, "nombre"))) return Fallo("falta el nombre");

    lock (cerrojo)
    {
        string nombreArea = "";
        JsonElement a;
        if (areas.TryGetValue(area.Value, out a)) nombreArea = Texto(a, "area_name") ?? "";
        var r = new Dictionary<string, object>
        {
            { "id", ++ultimoId },
            { "negocio_id", negocioId },
            { "local_id", localId },
            { "area", area.Value },
            { "area_name", Corta(nombreArea, 35) },
            { "fecha", fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "mesa", "" },
            { "nro_per", nroPer.Value },
            { "turno", turno ?? 0 },
            { "hora", hora.ToString(FormatoHora, CultureInfo.InvariantCulture) },
            { "horafin", horafin == DateTime.MinValue ? null : horafin.ToString(FormatoHora, CultureInfo.InvariantCulture) },
            { "nota", Corta(Texto(c, "nota"), 150) },
            { "nombre", Corta(Texto(c, "nombre"), 80) },
            { "mobil", Corta(Texto(c, "mobil"), 25) },
            { "cancelada", 0 },
            { "estado", "PEN" },
            { "fuente", Corta(Texto(c, "fuente"), 15) },
            { "updated_at", DateTime.Now.ToString(FormatoHora, CultureInfo.InvariantCulture) }
        };
        reservas.Add(r);
        Console.WriteLine("reserva " + r["id"] + " " + r["nombre"] + " " + r["hora"]);
        return Results.Json(r, (JsonSerializerOptions)null, null, 201);
    }
});

app.Run("http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture));
return 0;

static IResult Fallo(string error)
{
    return Results.Json(new { error = error }, (JsonSerializerOptions)null, null, 400);
}

static bool LeerObjeto(string texto, out JsonElement obj)
{
    obj = default(JsonElement);
    try
    {
        obj = JsonDocument.Parse(texto).RootElement;
    }
    catch (Exception)
    {
        return false;
    }
    return obj.ValueKind == JsonValueKind.Object;
}

static string Texto(JsonElement obj, string nombre)
{
    JsonElement v;
    if (!obj.TryGetProperty(nombre, out v)) return null;
    if (v.ValueKind == JsonValueKind.String) return v.GetString().Trim();
    if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
    return null;
}

static int? Entero(JsonElement obj, string nombre)
{
    int n;
    return int.TryParse(Texto(obj, nombre), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (int?)null;
}

// Una hora suelta (HH:mm[:ss]) va al dia de la reserva; una fecha y hora completa, tal cual.
static bool LeerHora(string valor, DateTime dia, out DateTime hora)
{
    TimeSpan t;
    if (TimeSpan.TryParseExact(valor ?? "", new[] { @"hh\:mm", @"hh\:mm\:ss" }, CultureInfo.InvariantCulture, out t))
    {
        hora = dia.Add(t);
        return true;
    }
    return DateTime.TryParseExact(valor ?? "", new[] { FormatoHora, "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm" },
        CultureInfo.InvariantCulture, DateTimeStyles.None, out hora);
}

static string Corta(string s, int largo)
{
    if (s == null) return null;
    return s.Length > largo ? s.Substring(0, largo) : s;
}
