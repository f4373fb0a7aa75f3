using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorriTix
{
    /// <summary>
    /// Lo que hay que cumplir para poder anular una cuenta ya cobrada, y cómo queda el stock.
    /// Aquí no hay pantalla ni base de datos: entran datos y sale un sí o un no con su motivo.
    /// </summary>
    public sealed class EstadoCuenta
    {
        public long OrdenNo;
        public bool Anulada;
        public bool Completada;
        public bool Cobrada;
        /// <summary>
        /// The two shift numbers are compared for exact equality. Any other shift, earlier or
        /// later, blocks the cancellation.
        /// </summary>
        public int TurnoDeLaCuenta;
        public int TurnoActual;
        public string TipoPago;
        /// <summary>
        /// Any value above 0 blocks the cancellation, and so does a payment type of PARCIAL.
        /// </summary>
        public int LineasConPagoParcial;
        public bool TienePermiso;
    }

    public sealed class DevolucionDeLinea
    {
        public string Articulo;
        public decimal Cantidad;
    }

    public static class ReglasAnulacion
    {
        public const string NoSeEncuentra = "No se encuentra esta cuenta.";
        public const string SinPermiso = "No tiene permiso para anular cuentas.";
        public const string YaAnulada = "Esta cuenta ya está anulada.";
        public const string ComandaAbierta = "Esta comanda está abierta: todavía no es un documento.";
        public const string SinCobrar = "Esta cuenta no está cobrada.";
        public const string CobradaPorComensales = "Esta mesa se cobró por comensales, y cada uno tiene su propia factura. Todavía no se puede anular.";
        public const string DeOtroTurno = "Esta cuenta es de otro turno, y su cierre ya está firmado.";

        /// <summary>
        /// Devuelve el motivo por el que NO se puede, o null si se puede. El orden va de lo
        /// más evidente a lo más sutil: si no se puede, que al empleado se le diga lo primero
        /// que le falta, no todo lo demás a la vez.
        /// </summary>
        public static string PorQueNoSePuede(EstadoCuenta c)
        {
            // A null account is reported as not found instead of throwing. Permission is checked
            // before the account's state, so a user without permission learns nothing more about
            // it.
            if (c == null) return NoSeEncuentra;
            if (!c.TienePermiso) return SinPermiso;
            if (c.Anulada) return YaAnulada;
            if (!c.Completada) return ComandaAbierta;
            if (!c.Cobrada) return SinCobrar;
            // Either marker alone is enough. The payment type is trimmed and compared
            // case-insensitively, and null counts as not partial.
            if (c.LineasConPagoParcial > 0 || EsPagoParcial(c.TipoPago)) return CobradaPorComensales;
            if (c.TurnoDeLaCuenta != c.TurnoActual)
                return DeOtroTurno;
            return null;
        }

        public static bool SePuede(EstadoCuenta c) { return PorQueNoSePuede(c) == null; }

        /// <summary>
        /// Cuánto vuelve atrás una línea de la venta. Un subartículo no lleva el suyo: lleva
        /// el artículo al que está enganchado, y su cantidad sale del porcentaje
        /// (cantidad × multiplicador / 100).
        /// </summary>
        public static DevolucionDeLinea LineaDevuelta(int subopOf, string itemId, decimal qty, decimal multiplicador)
        {
            // Example: a sub-item of article 17 with quantity 2 and multiplier 50 returns article
            // "17" with quantity 1. A value of 0 means an ordinary line.
            if (subopOf != 0)
                return new DevolucionDeLinea
                {
                    Articulo = subopOf.ToString(CultureInfo.InvariantCulture),
                    Cantidad = qty * multiplicador / 100m
                };
            // A null item id becomes an empty article code.
            return new DevolucionDeLinea { Articulo = (itemId ?? "").Trim(), Cantidad = qty };
        }

        private static bool EsPagoParcial(string tipoPago)
        {
            return (tipoPago ?? "").Trim().ToUpperInvariant() == "PARCIAL";
        }
    }

    /// <summary>
    /// Qué pasa cuando se reimprime una cuenta según lo que conste de su sellado: vigente,
    /// anulada, nunca sellada o desconocido.
    /// </summary>
    public static class ReglasReimpresion
    {
        public const string SelloAnulada = "COPIA - FACTURA ANULADA";

        public sealed class QueImprimir
        {
            public ReglasReimpresion.Estado Estado;
            public bool ConQr;
            public string Sello;
            public string Aviso;
        }

        /// <summary>
        /// Decide qué saldrá en la copia. Si el módulo de sellado no contesta y Verifactu
        /// está activo, la copia sale sin QR y con un aviso; si no está activo, sin aviso.
        /// Si el registro no consta, sale sin QR y sin aviso; si está anulado, con el sello
        /// de anulada; si está vigente, con QR cuando el registro lo trae.
        /// </summary>
        public static QueImprimir Decidir(VerifactuConsulta consulta, bool verifactuActivo)
        {
            // A null query is treated the same as no answer. Consta and Anulado are read only once
            // the module has answered.
            if (consulta == null || !consulta.Contesto)
            {
                if (!verifactuActivo)
                    // Sin Verifactu activo no hay sellado: no se avisa.
                    return new QueImprimir
                    { Estado = Estado.NuncaSeSello, ConQr = false, Sello = null, Aviso = null };
                return new QueImprimir
                {
                    Estado = Estado.NoSeSabe, ConQr = false, Sello = null,
                    Aviso = "El modulo de sellado no contesta, asi que esta copia sale SIN el "
                        + "codigo QR. La cuenta no se ha tocado."
                };
            }

            // Not being on record gives neither a QR nor a warning, even with Verifactu active.
            if (!consulta.Consta)
                return new QueImprimir
                { Estado = Estado.NuncaSeSello, ConQr = false, Sello = null, Aviso = null };

            // A cancelled invoice never carries a QR, even when its record holds one.
            if (consulta.Anulado)
                return new QueImprimir
                { Estado = Estado.Anulada, ConQr = false, Sello = SelloAnulada, Aviso = null };

            // Vigente: lleva QR solo si el registro pide imprimirlo y trae la imagen.
            bool conQr = consulta.Registro != null && consulta.Registro.ImprimirQr
                && !string.IsNullOrEmpty(consulta.Registro.QrPng);
            // Sello and Aviso are null here. Only the cancelled and no-answer cases fill them in.
            return new QueImprimir { Estado = Estado.Vigente, ConQr = conQr, Sello = null, Aviso = null };
        }

        /// <summary>Estado del sellado de la cuenta que se reimprime.</summary>
        public enum Estado { Vigente, Anulada, NuncaSeSello, NoSeSabe }
    }

    /// <summary>
    /// Lo que el cajero mira antes de anular: los datos de la cuenta, si se puede y la
    /// lista de líneas.
    /// </summary>
    public sealed class LineaResumen
    {
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Importe { get; set; }
    }

    public sealed class ResumenAnulacion
    {
        public bool SePuede;
        public string Motivo;
        public long OrdenNo;
        public string NumeroFactura;
        public DateTime Fecha;
        public string Mesa;
        public string TipoPago;
        public decimal Total;
        /// <summary>
        /// Lineas starts as an empty list, so a summary with no lines can be iterated without a
        /// null check.
        /// </summary>
        public List<LineaResumen> Lineas = new List<LineaResumen>();
    }

    public sealed class ResultadoAnulacion
    {
        public bool Hecha;
        public string Motivo;
    }
}
