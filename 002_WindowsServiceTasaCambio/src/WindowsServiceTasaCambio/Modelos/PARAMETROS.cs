/*
 * Plain property bag that Entity Framework fills from rows read through TasaCambioContext's
 * PARAMETROS set. The class has no mapping attributes, so its key comes from the context's
 * OnModelCreating and each column name follows its property name. The System import is needed only
 * for the DateTime property.
 */
using System;

namespace WindowsServiceTasaCambio.Modelos
{
    public class PARAMETROS
    {
        public string Nombre { get; set; }
        public string Codigo { get; set; }
        public string NombreIdFiscal { get; set; }
        public string IDEmpresa { get; set; }
        public string Telefono { get; set; }
        public string Fax { get; set; }
        public string Direccion { get; set; }
        public string CorreoElectronico { get; set; }
        /// <summary>
        /// Byte properties such as this one hold 0 to 255, and because they are non-nullable, EF
        /// code-first treats their columns as required.
        /// </summary>
        public byte Tipo { get; set; }
        public string SimboloMoneda { get; set; }
        public string Nota1 { get; set; }
        public string Nota2 { get; set; }
        public byte ControlFactura { get; set; }
        public long UltimaFactura { get; set; }
        public long UltimaDevolucion { get; set; }
        public string RutaReporte { get; set; }
        public byte CongelarFacturas { get; set; }
        public byte MostrarBalanceDiario { get; set; }
        public byte DiscriminarImpuestoPrecios { get; set; }
        public byte ManejarClientesAfiliadosEspeciales { get; set; }
        /// <summary>
        /// No precision is set here or in the context, so EF6 applies its default decimal(18,2)
        /// mapping to this value.
        /// </summary>
        public decimal MargenAuxFact { get; set; }
        public string CtaVentaGravada { get; set; }
        public string CtaVentaExenta { get; set; }
        public string CtaImpuestoVenta { get; set; }
        public string CtaPorCobrarDiferenciaCierre { get; set; }
        public string CtaCostoVenta { get; set; }
        public string CtaInventarioGravado { get; set; }
        public string CtaInventarioExento { get; set; }
        public string CtaPorPagarProveedorNac { get; set; }
        public string CtaPorPagarProveedorInt { get; set; }
        public string CtaAcreedores { get; set; }
        public string CtaImpuestoCompraNac { get; set; }
        public string CtaImpuestoCompraInt { get; set; }
        public string CtaDevolucionVenta { get; set; }
        public string CtaImpuestoDevVenta { get; set; }
        public string CtaPorCobrar { get; set; }
        public string TerceroVentaTienda { get; set; }
        public string TerceroTributario { get; set; }
        public string TerceroAgenteAduana { get; set; }
        public byte LineasDisponibles { get; set; }
        public byte LineasReservadas { get; set; }
        public byte MargenFacturacionOrdenDespacho { get; set; }
        /// <summary>
        /// A short holds values from -32768 to 32767.
        /// </summary>
        public short DiasFacturarOrdenDespacho { get; set; }
        public byte UsaImpresoraFiscal { get; set; }
        public string ServidorContable { get; set; }
        public string BaseDatosContable { get; set; }
        public int ItemsPorFactura { get; set; }
        public byte ActualizarPreciosArchivosExternos { get; set; }
        public byte ExportaInformacionCasaMatriz { get; set; }
        public string NombreEquipo { get; set; }
        public byte DejarEditar { get; set; }
        public byte ManejarCantidadesDecimales { get; set; }
        public int NumeroConteos { get; set; }
        public string ServidorInfotex { get; set; }
        public string CtaDevolucionVentaExenta { get; set; }
        public string IdPais { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so a NULL in this column cannot be materialized into the entity.
        /// </summary>
        public DateTime UltExportacion { get; set; }
        public byte AutorizarEliminarItemFactura { get; set; }
        public string ComportamientoExportar { get; set; }
        public byte VisualizarPromocion { get; set; }
        public byte VerificarCasaMatriz { get; set; }
        /// <summary>
        /// This key matches neither EF's Id nor PARAMETROSId naming convention.
        /// TasaCambioContext.OnModelCreating declares it with HasKey; without that call, model
        /// validation would fail because the entity would have no key.
        /// </summary>
        public int IDPARAMETROS { get; set; }
        public byte FacturasCongeladasEnAjustes { get; set; }
        public byte AgruparFacturasCongeladasEnAjustes { get; set; }
        public byte PermitirFacturaContingencia { get; set; }
    }
}
