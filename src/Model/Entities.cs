/*
 * Plain data types shared by the rest of the program. RegistroHistorial, Configuracion, EmpresaCR
 * and Imagen are the rows EFDbContext maps, each to a table named after its class.
 * ComprobanteElectronico and its two empty subclasses hold what XmlComprobanteElectronico reads
 * from a document's XML, and PdfComprobante prints them. Apart from the Imagen constructor, which
 * reads a file, nothing here has behaviour.
 */
using System.Collections.Generic;
using System.IO;

namespace Model.Entities
{
    public class RegistroHistorial
    {
        /// <summary>
        /// The tests store these in TipoDocumento when they build history records.
        /// </summary>
        public const string TIPO_DOC_FACTURA = "Factura";
        public const string TIPO_DOC_NOTACREDITO = "Nota de Crédito";

        public int Id { get; set; }
        public string Clave { get; set; }
        public string TipoDocumento { get; set; }
        public string NumeroConsecutivo { get; set; }
        /// <summary>
        /// Holds the status word that FacturaElectronicaServices.Consultar copies from Hacienda's
        /// "ind-estado". The tests start every record at EstadosFactura.ENVIADO.
        /// </summary>
        public string EstatusFactura { get; set; }
        public bool CorreoElectronicoEnviado { get; set; }
        public string CorreoElectronico { get; set; }
        /// <summary>
        /// May hold several addresses separated by ';' or ','. The tests store "cliente@local;
        /// copia1@local, copia2@local" here, and MailsAndCC splits that form.
        /// </summary>
        public string CorreoElectronicoCustomer { get; set; }
        public string NombreEmpresaEmisor { get; set; }
        public string NombreEmpresaReceptor { get; set; }
        public decimal Total { get; set; }
        public string InvoiceQbs { get; set; }
        public string FacturaXml { get; set; }
        /// <summary>
        /// Consultar decodes this from the base64 "respuesta-xml" field. It stays as it was when
        /// Hacienda sends no such field.
        /// </summary>
        public string RespuestaXml { get; set; }
        /// <summary>
        /// The tests store file paths here, separated by ';'.
        /// </summary>
        public string ArchivosAdjuntos { get; set; }
        public string OtrasSenas { get; set; }
        public string Terminos { get; set; }
        public string Memo { get; set; }
        public string MedioPago { get; set; }
        public string PlazoCredito { get; set; }
    }

    public class EstadosFactura
    {
        public const string ENVIADO = "enviado";
        public const string ACEPTADO = "aceptado";
        public const string RECHAZADO = "rechazado";
    }

    /// <summary>
    /// Only one row is used, because EFConfiguracionRepository takes the first. Consultar posts to
    /// UrlToken, appends "/" and the clave to UrlRecepcion, and sends ClientId as client_id.
    /// </summary>
    public class Configuracion
    {
        public int Id { get; set; }
        public string CarpetaFactura { get; set; }
        public string NameEmail { get; set; }
        public string UrlToken { get; set; }
        public string UrlRecepcion { get; set; }
        public string ClientId { get; set; }
    }

    /// <summary>The company: the one that holds the Hacienda credentials, and each party of a document.</summary>
    public class EmpresaCR
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Identificacion { get; set; }
        public string CorreoElectronico { get; set; }
        public string OtrasSenas { get; set; }
        /// <summary>
        /// Consultar sends these as the username and password of the token request.
        /// </summary>
        public string UsuarioHacienda { get; set; }
        public string ClaveHacienda { get; set; }
    }

    public class Imagen
    {
        public Imagen()
        {
        }

        /// <summary>
        /// Loads the whole file into Datos. File.ReadAllBytes throws if the path cannot be read.
        /// </summary>
        public Imagen(string path)
        {
            Datos = File.ReadAllBytes(path);
        }

        public int Id { get; set; }
        /// <summary>
        /// EFImagenRepository.getSystemImage returns the first row where this is true.
        /// </summary>
        public bool Sistema { get; set; }
        public byte[] Datos { get; set; }
    }

    public class Otros
    {
        public string Terminos { get; set; }
    }

    public class LineaDetalle
    {
        /// <summary>
        /// These values are the element text from the XML, kept as strings and never parsed as
        /// numbers.
        /// </summary>
        public string Cantidad { get; set; }
        public string Detalle { get; set; }
        public string PrecioUnitario { get; set; }
        public string MontoTotalLinea { get; set; }
    }

    /// <summary>What an electronic document carries, read from its XML, and what the PDF prints.</summary>
    public class ComprobanteElectronico
    {
        public string Clave { get; set; }
        public string NumeroConsecutivo { get; set; }
        public string FechaEmision { get; set; }
        public EmpresaCR Emisor { get; set; }
        public EmpresaCR Receptor { get; set; }
        public List<LineaDetalle> Lineas { get; set; }
        public string TotalComprobante { get; set; }
        /// <summary>
        /// Created up front because PdfComprobante reads Otros.Terminos with no null check, and the
        /// XML reader never sets Otros.
        /// </summary>
        public Otros Otros { get; set; } = new Otros();
        public string Memo { get; set; }
        public string MedioPago { get; set; }
        public string PlazoCredito { get; set; }
    }

    public class FacturaElectronica : ComprobanteElectronico
    {
    }

    public class NotaCreditoElectronica : ComprobanteElectronico
    {
    }
}
