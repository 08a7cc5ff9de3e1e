/*
 * Sends the email that reports a tax document's acceptance or rejection, with the document's files
 * attached. sendMail picks the subject, recipients and body from the accepted flag. It writes the
 * invoice XML and the response XML into a folder, then renders a PDF whose layout depends on which
 * root element the XML contains. It attaches those three files plus any extra files listed on the
 * record, then sends. The two repositories are used for configuration and the system image during
 * PDF generation.
 */
using Model.Abstract;
using Model.Concrete;
using Model.Entities;
using Model.Interfaces;
using Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TareaSeguimientoHistorial
{
    public class ControllerMail
    {
        private IConfiguracionRepository configuracionRepository;
        private IImagenRepository imagenRepository;

        /// <summary>
        /// Both repositories are kept for the life of the instance; getConfiguracion is called once
        /// per send and again inside each PDF builder.
        /// </summary>
        public ControllerMail(IConfiguracionRepository configuracionRepository,IImagenRepository imagenRepository)
        {
            this.configuracionRepository = configuracionRepository;
            this.imagenRepository = imagenRepository;
        }

        /// <summary>
        /// Returns true only when mail.send reports success; any exception thrown along the way is
        /// logged to the console and LogRepository and turned into false.
        /// </summary>
        public bool sendMail(RegistroHistorial registro, bool aceptado=true)
        {
            bool enviado = false;
            try
            {
                NetMail mail = new NetMail();
                Configuracion configuracion = configuracionRepository.getConfiguracion();
                // Files go to the configured CarpetaFactura, or to the current user's Desktop when
                // that setting is null or empty.
                string folderDestinoArchivosAdjuntos = !string.IsNullOrEmpty(configuracion.CarpetaFactura) ? configuracion.CarpetaFactura :
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string xmlFactura = registro.FacturaXml;
                string xmlRespuesta = registro.RespuestaXml;
                //20200130 GUARDAMOS EL CORREO DEL CUSTOMER
                string body = getBody(registro);
                string asunto = "";
                string mailPara = String.Empty;
                string mailCc = String.Empty;

                // For acceptance, To and CC are both derived from CorreoElectronicoCustomer
                // through MailsAndCC, and body keeps the getBody text.
                if (aceptado)
                {
                    System.Console.WriteLine($"Principal: {MailsAndCC.FirstMail(registro.CorreoElectronicoCustomer)}");
                    System.Console.WriteLine($"Secundarios: {MailsAndCC.SecondsMail(registro.CorreoElectronicoCustomer)}");

                    asunto =
                         $"Respuesta aceptación documento No. {registro.NumeroConsecutivo} del Proveedor:{registro.NombreEmpresaEmisor}";
                    mailPara = MailsAndCC.FirstMail(registro.CorreoElectronicoCustomer);
                    mailCc = MailsAndCC.SecondsMail(registro.CorreoElectronicoCustomer);
                    }
                else
                {
                    asunto = $"Respuesta de rechazo del documento No. {registro.NumeroConsecutivo} del Proveedor:{registro.NombreEmpresaEmisor}";
                    // For rejection the single address in CorreoElectronico is used, mailCc stays
                    // empty and the body is replaced with the rejection text.
                    mailPara = registro.CorreoElectronico;
                    body = getBodyFail(registro);
                    System.Console.WriteLine($"Rechazo Mail:: {MailsAndCC.SecondsMail(registro.CorreoElectronico)}");
                    }

                // All three file names come from Clave, so a later send for the same record
                // overwrites them; e.g. Clave "X" gives X, RespuestaX and X.pdf in the folder.
                string archivoXml = $"{folderDestinoArchivosAdjuntos}/{registro.Clave}";
                string archivoXmlRespuesta = $"{folderDestinoArchivosAdjuntos}/Respuesta{registro.Clave}";
                string archivoPdf = $"{folderDestinoArchivosAdjuntos}/{registro.Clave}.pdf";

                mail.NameMail = configuracion.NameEmail ;
                mail.Subject = asunto;


                // path is passed by ref so that the ".xml" suffix saveXml adds also reaches the
                // attachment path; X becomes X.xml before addAttachmentFile runs.
                saveXml(xmlFactura, ref archivoXml);
                saveXml(xmlRespuesta, ref archivoXmlRespuesta);
                // A null xmlFactura makes the Contains checks inside savePdf throw, which lands in
                // the catch below and returns false.
                savePdf(registro, xmlFactura, archivoPdf);

                mail.addAttachmentFile(archivoXml);
                mail.addAttachmentFile(archivoXmlRespuesta);
                mail.addAttachmentFile(archivoPdf); //02022020- Se agrega PDF
                //añadimos los archivos adjuntos de la carpeta factura
                // 01022020-se Agrega los archivos uno a uno

                if (!string.IsNullOrEmpty(registro.ArchivosAdjuntos))
                {
                    // Entries are separated by ';' and any entry that is not an existing file,
                    // including empty ones from "a;;b", is skipped silently.
                    List<string> files = registro.ArchivosAdjuntos.Split(';').ToList();
                    files.ForEach(r =>
                   {
                       if (File.Exists(r))
                       {
                           mail.addAttachmentFile(r);
                       }
                   });

                }
                mail.AddressTo = mailPara;
                mail.CC = mailCc;

                // The log summary below is written only when sending completes without throwing.
                enviado = mail.send(body);

                string modoEnvio = aceptado ? "Aceptado" : "Rechazado";
                LogRepository.append($"Resumen del envio de email.");
                LogRepository.append($"Tipo de envio: {modoEnvio}");
                LogRepository.append($"Address: {mailPara}");
                LogRepository.append($"Enviado con exito: {enviado.ToString()}");
            }
            catch (Exception ex)
            {
                enviado = false;
                System.Console.WriteLine($"Error al enviar email. {ex.ToString()}");
                LogRepository.append($"ex: {ex}");
            }
            return enviado;
        }

        /// <summary>
        /// Appends ".xml" when the path does not already end with it, checked case-insensitively,
        /// so "A.XML" is kept as is. Returns false instead of throwing when the write fails.
        /// </summary>
        public bool saveXml(string contentXml, ref string path)
        {
            bool guardado = true;
            try
            {
                if (!(path.ToLower().EndsWith(".xml")))
                {
                    path = $"{path}.xml";
                }
                System.IO.File.WriteAllText(path, contentXml);
            }
            catch (Exception ex)
            {
                guardado = false;
                System.Console.WriteLine($"Error: {ex}");
            }
            return guardado;
        }

        public bool savePdf(RegistroHistorial registro, string contentXml, string path)
        {
            // Rebuilds the target as directory/name.pdf, so "out/X.pdf" stays "out/X.pdf" and
            // "out/X.txt" becomes "out/X.pdf".
            string fileOnly = System.IO.Path.GetFileNameWithoutExtension(path);
            string directorio = System.IO.Path.GetDirectoryName(path);

            string fileFinal = $"{directorio}/{fileOnly}.pdf";


            bool generado = false;
            // The document type is found by plain substring search on the root element name, not
            // by parsing the XML.
            bool isNotaCredito = contentXml.Contains("<NotaCreditoElectronica");
            bool isNotaDebito = contentXml.Contains("<NotaDebitoElectronica");
            bool isFactura = contentXml.Contains("<FacturaElectronica");


            // Each matching check runs in turn and overwrites generado, so the last match decides
            // the result; if no marker is found the method returns false and no PDF is written.
            if (isNotaCredito)
            {
                generado = createNotaCredito(registro, contentXml, fileFinal);
                Console.WriteLine("IsNotaCredito: " + generado.ToString());
            }

            if (isFactura)
            {
                generado = createFactura(registro, contentXml, fileFinal);
                Console.WriteLine("isFactura: " + generado.ToString());
            }
            if (isNotaDebito)
            {
                generado = createNotaDebito(registro, contentXml, fileFinal);
                Console.WriteLine("isNotaDebito: " + generado.ToString());
            }
            return generado;
        }

        /// <summary>
        /// Parses the XML into a FacturaElectronica, fills in the fields the record carries and the
        /// XML does not, then renders it with PdfReport; parse or render errors return false.
        /// </summary>
        private bool createFactura(RegistroHistorial registro, string contentXml, string filePdf)
        {
            bool generado = true;
            try
            {
                XmlFacturaElectronica xml = new XmlFacturaElectronica();
                FacturaElectronica invoice = xml.createFromXml(contentXml);
                Imagen logo = new Imagen("resources/logo.png");
                Imagen logoSystem = imagenRepository.getSystemImage() ;
                PdfReport pdf = new PdfReport(filePdf, false, false);
                // These record values replace whatever the XML parse produced, so they must be set
                // before pdf.create reads the invoice.
                invoice.Receptor.OtrasSenas = registro.OtrasSenas;
                invoice.Otros.Terminos = registro.Terminos;
                invoice.Memo = registro.Memo;
                invoice.MedioPago = registro.MedioPago;
                invoice.PlazoCredito = registro.PlazoCredito;
                pdf.EmpresaEmisor = invoice.Emisor;
                pdf.EmpresaReceptor = invoice.Receptor;
                pdf.Factura = invoice;

                generado = pdf.create(configuracionRepository.getConfiguracion(), logoSystem, logo, "");
            }
            catch (Exception ex)
            {
                generado = false;
                System.Console.WriteLine(ex.ToString());
            }


            return generado;
        }

        /// <summary>
        /// Uses the dedicated credit note parser and report, which receives only the issuer and the
        /// note; Terminos and the receiver are not assigned here.
        /// </summary>
        private bool createNotaCredito(RegistroHistorial registro, string contentXml, string filePdf)
        {

            bool generado = true;
            try
            {
                XmlNotaCreditoElectronica xml = new XmlNotaCreditoElectronica();
                NotaCreditoElectronica invoice = xml.createFromXml(contentXml);
                Imagen logo = new Imagen("resources/logo.png");
                Imagen logoSystem = imagenRepository.getSystemImage();
                PdfReportNotaCredito pdf = new PdfReportNotaCredito(filePdf, false, false);
                invoice.Receptor.OtrasSenas = registro.OtrasSenas;
                invoice.Memo = registro.Memo;
                invoice.MedioPago = registro.MedioPago;
                invoice.PlazoCredito = registro.PlazoCredito;
                pdf.EmpresaEmisor = invoice.Emisor;
                pdf.NotaCredito = invoice;

               generado = pdf.create(configuracionRepository.getConfiguracion(), logoSystem, logo, "");
            }
            catch (Exception ex)
            {
                generado = false;
                Console.WriteLine(ex.ToString());
            }


            return generado;
        }

        /// <summary>
        /// Debit notes are parsed into a FacturaElectronica and rendered with the same PdfReport as
        /// invoices.
        /// </summary>
        private bool createNotaDebito(RegistroHistorial registro, string contentXml, string filePdf)
        {
            bool generado = true;
            try
            {
                XmlNotaDeDebitoCredito xml = new XmlNotaDeDebitoCredito();
                FacturaElectronica invoice = xml.createFromXml(contentXml);
                Imagen logo = new Imagen("resources/logo.png");
                Imagen logoSystem = imagenRepository.getSystemImage();
                PdfReport pdf = new PdfReport(filePdf, false, false);
                invoice.Receptor.OtrasSenas = registro.OtrasSenas;
                invoice.Otros.Terminos = registro.Terminos;
                invoice.Memo = registro.Memo;
                invoice.MedioPago = registro.MedioPago;
                invoice.PlazoCredito = registro.PlazoCredito;
                pdf.EmpresaEmisor = invoice.Emisor;
                pdf.EmpresaReceptor = invoice.Receptor;
                // IsNotaDebito is the only difference from the invoice path and must be set before
                // create.
                pdf.IsNotaDebito = true;
                pdf.Factura = invoice;



                generado = pdf.create(configuracionRepository.getConfiguracion(), logoSystem, logo, "");
            }
            catch (Exception ex)
            {
                generado = false;
                Console.WriteLine(ex.ToString());
            }

            return generado;
        }

        /// <summary>
        /// Builds the HTML acceptance body; {0}, the document type, appears twice, and null company
        /// names fall back to "S/R" and "S/E".
        /// </summary>
        private string getBody(RegistroHistorial registro)
        {
            string body = "";
            body += "Envío de {0}<br/>Estimado / a  {1}<br/> ";
            body += "Aquí tiene su documento en archivos XML y PDF.<br/>";
            body += "{0}: {2}<br/>";
            body += "Emitida por: {3}<br/>";
            body += "Monto: {4}<br/>";
            body += "Gracias por hacer negocios con nosotros.<br/>";

            // "C2" formats Total as currency with two decimals in the current culture.
            string msg = String.Format(body,
                registro.TipoDocumento,
                registro.NombreEmpresaReceptor ?? "S/R",
                registro.NumeroConsecutivo,
                registro.NombreEmpresaEmisor ?? "S/E",
                registro.Total.ToString("C2"));


            return msg;
        }

        /// <summary>
        /// Same layout as getBody plus an extra {5} slot for InvoiceQbs.
        /// </summary>
        private string getBodyFail(RegistroHistorial registro)
        {
            string body = "";

            body += "Envío de {0}<br/>Estimado / a  {1}<br/> ";
            body += "Le informamos que el documento de QuickBooks {5} ha sido rechazado por parte de hacienda.<br/>";

            body += "{0}: {2}<br/>";
            body += "Emitida por: {3}<br/>";
            body += "Monto: {4}<br/>";

            string msg = String.Format(body,
                registro.TipoDocumento,
                registro.NombreEmpresaEmisor ?? "S/R",
                registro.NumeroConsecutivo,
                registro.NombreEmpresaEmisor ?? "S/E",
                registro.Total.ToString("C2"),
                registro.InvoiceQbs);

            return msg;
        }


        /// <summary>
        /// Each call builds a new controller with new EF repositories; no instance is shared.
        /// </summary>
        public static ControllerMail getInstance()
        {
            var crtMail = new ControllerMail(new EFConfiguracionRepository(), new EFImagenRepository());
            return crtMail;
        }
    }
}
