/*
 * xUnit tests that use the database and the local Hacienda service. xUnit builds a new instance
 * for every test, so the constructor wipes the tables each time. It then seeds one configuration
 * pointing at that service, one company with Hacienda credentials, the system image, and a new
 * temporary folder. The tests run Program.Main, ControllerSeguimientoHistorial.Procesar with an
 * SMTP sink listening, and ControllerMail's PDF and mail methods. They check the saved rows, the
 * mails received and the text of the PDFs.
 */
using iTextSharp.text.pdf;
using MimeKit;
using Model.Concrete;
using Model.Entities;
using netDumbster.smtp;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TareaSeguimientoHistorial;
using Xunit;

namespace Tests
{
    // Against the MariaDB and the Hacienda stand-in (stubs/estados.txt) that services.sh starts.
    public class SeguimientoTests
    {
        /// <summary>
        /// Four claves for which the service answers differently. As the assertions below show,
        /// they end as accepted, rejected with a response XML, "procesando", or failed so that
        /// nothing is saved.
        /// </summary>
        private const string Aceptada = "50601012600310123456700100001010000000001100000001";
        private const string Rechazada = "50601012600310123456700100001030000000001100000001";
        private const string Procesando = "50601012600310123456700100001010000000002100000001";
        private const string Desconocida = "50601012600310123456700100001010000000003100000001";
        /// <summary>
        /// A new folder per test becomes CarpetaFactura, so each test's PDFs land apart.
        /// </summary>
        private readonly string carpeta = Directory.CreateTempSubdirectory().FullName;

        public SeguimientoTests()
        {
            using (EFDbContext db = new EFDbContext())
            {
                // Empties all four tables so that the repositories' FirstOrDefault lookups see
                // only the rows seeded here.
                db.Database.ExecuteSqlCommand("DELETE FROM RegistroHistorial; DELETE FROM Configuracion; DELETE FROM EmpresaCR; DELETE FROM Imagen");
                db.Configuracion.Add(new Configuracion
                {
                    CarpetaFactura = carpeta,
                    UrlToken = "http://127.0.0.1:8089/token",
                    UrlRecepcion = "http://127.0.0.1:8089/recepcion",
                    ClientId = "api-stag"
                });
                db.EmpresaCR.Add(new EmpresaCR { UsuarioHacienda = "usuario-hacienda", ClaveHacienda = "clave-hacienda" });
                // A relative path, read from the working directory when the test runs.
                db.Imagen.Add(new Imagen("resources/logo.png") { Sistema = true });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Builds a minimal document with only Clave and NumeroConsecutivo. For example, raiz
        /// "FacturaElectronica" gives the namespace "urn:FacturaElectronica". Parties, lines and
        /// total are absent, so they read as null or an empty list.
        /// </summary>
        private static string Xml(string raiz, string clave) =>
            $"<{raiz} xmlns=\"urn:{raiz}\"><Clave>{clave}</Clave><NumeroConsecutivo>{clave.Substring(21, 20)}</NumeroConsecutivo></{raiz}>";

        /// <summary>
        /// NumeroConsecutivo is the 20 characters of the clave that start at index 21.
        /// CorreoElectronicoCustomer mixes ';' and ',' to exercise MailsAndCC.
        /// </summary>
        private static RegistroHistorial Registro(string tipo, string raiz, string clave) => new RegistroHistorial
        {
            Clave = clave,
            TipoDocumento = tipo,
            NumeroConsecutivo = clave.Substring(21, 20),
            EstatusFactura = EstadosFactura.ENVIADO,
            CorreoElectronico = "emisor@local",
            CorreoElectronicoCustomer = "cliente@local; copia1@local, copia2@local",
            FacturaXml = Xml(raiz, clave)
        };

        /// <summary>
        /// Searches the raw content stream of page one. The accented letters the assertions look
        /// for have the same byte in CP1252 and Latin-1, so the search works.
        /// </summary>
        private static string PdfText(string path) => Encoding.Latin1.GetString(new PdfReader(path).GetPageContent(1));

        [Fact]
        public void ElProgramaEscribeSuLogEnPathLog()
        {
            File.Delete("seguimiento.log");
            // Main is not public, so reflection calls it with an empty argument array. The log is
            // looked for in the working directory, and its last line must contain the end message.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            Assert.Contains("Fin del proceso", File.ReadAllLines("seguimiento.log").Last());
        }

        [Fact]
        public void ProcesarSinLosEstatusLanzaExcepcion()
        {
            // With no ESTATUS_* values set, Procesar must throw exactly System.Exception:
            // Assert.Throws does not accept a subclass.
            Assert.Throws<Exception>(() => new ControllerSeguimientoHistorial().Procesar());
        }

        [Fact]
        public void ProcesarGuardaElEstatusDeHaciendaYEnviaElResultado()
        {
            string adjunto = Path.Combine(carpeta, "orden.txt");
            File.WriteAllText(adjunto, "orden de compra");
            using (EFDbContext db = new EFDbContext())
            {
                RegistroHistorial factura = Registro(RegistroHistorial.TIPO_DOC_FACTURA, "FacturaElectronica", Aceptada);
                // One attachment exists and one does not. The accepted mail below must carry only
                // orden.txt.
                factura.ArchivosAdjuntos = $"{adjunto};{carpeta}/no-existe.txt";
                db.RegistroHistorial.Add(factura);
                db.RegistroHistorial.Add(Registro(RegistroHistorial.TIPO_DOC_NOTACREDITO, "NotaCreditoElectronica", Rechazada));
                db.RegistroHistorial.Add(Registro(RegistroHistorial.TIPO_DOC_FACTURA, "FacturaElectronica", Procesando));
                db.RegistroHistorial.Add(Registro(RegistroHistorial.TIPO_DOC_FACTURA, "FacturaElectronica", Desconocida));
                db.SaveChanges();
            }

            MimeMessage[] mails;
            // The mails are read before the using block disposes the server, while it still holds
            // them.
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(2525))
            {
                new ControllerSeguimientoHistorial
                {
                    ESTATUS_ENVIADO = EstadosFactura.ENVIADO,
                    ESTATUS_EN_PROCESO = EstadosFactura.ENVIADO,
                    ESTATUS_ACEPTADO = EstadosFactura.ACEPTADO,
                    ESTATUS_RECHAZADO = EstadosFactura.RECHAZADO
                }.Procesar();
                // The raw message data is parsed again with MimeKit so that recipients,
                // attachments and the HTML body can be checked.
                mails = smtp.ReceivedEmail.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)))).ToArray();
            }

            using (EFDbContext db = new EFDbContext())
            {
                var registros = db.RegistroHistorial.ToDictionary(r => r.Clave);
                Assert.Equal(("aceptado", true), (registros[Aceptada].EstatusFactura, registros[Aceptada].CorreoElectronicoEnviado));
                Assert.Equal(("rechazado", true), (registros[Rechazada].EstatusFactura, registros[Rechazada].CorreoElectronicoEnviado));
                Assert.Contains($"<Clave>{Rechazada}</Clave>", registros[Rechazada].RespuestaXml);
                Assert.Equal(("procesando", false), (registros[Procesando].EstatusFactura, registros[Procesando].CorreoElectronicoEnviado));
                // The query for this clave failed, so neither the status nor the response XML
                // changed.
                Assert.Equal((EstadosFactura.ENVIADO, null), (registros[Desconocida].EstatusFactura, registros[Desconocida].RespuestaXml));
            }

            // Only the accepted and the rejected documents produce a mail. The "procesando" and
            // failed ones send nothing and keep CorreoElectronicoEnviado false.
            Assert.Equal(2, mails.Length);
            MimeMessage aceptado = mails.Single(m => m.Subject.StartsWith("Respuesta aceptación"));
            // The first customer address becomes To, and the rest become CC, matching
            // MailsAndCC.FirstMail and SecondsMail.
            Assert.Equal("cliente@local", aceptado.To.Mailboxes.Single().Address);
            Assert.Equal(new[] { "copia1@local", "copia2@local" }, aceptado.Cc.Mailboxes.Select(m => m.Address));
            // Expected order: the document XML, Hacienda's response XML, the PDF, then the stored
            // attachments, with the missing file dropped.
            Assert.Equal(new[] { $"{Aceptada}.xml", $"Respuesta{Aceptada}.xml", $"{Aceptada}.pdf", "orden.txt" },
                aceptado.Attachments.OfType<MimePart>().Select(a => a.FileName));
            Assert.Contains(Aceptada.Substring(21, 20), PdfText(Path.Combine(carpeta, $"{Aceptada}.pdf")));

            MimeMessage rechazo = mails.Single(m => m.Subject.StartsWith("Respuesta de rechazo"));
            // A rejection goes to the issuer's address, with no copies.
            Assert.Equal("emisor@local", rechazo.To.Mailboxes.Single().Address);
            Assert.Empty(rechazo.Cc);
            Assert.Contains("ha sido rechazado por parte de hacienda", rechazo.HtmlBody);
        }

        [Theory]
        [InlineData("NotaCreditoElectronica", "Nota de Crédito Electrónica")]
        [InlineData("NotaDebitoElectronica", "Nota de Débito Electrónica")]
        public void SavePdfHaceElReporteDeLaRaizDelXml(string raiz, string titulo)
        {
            string pdf = Path.Combine(carpeta, "nota.pdf");
            // The record's tipo is the expected title. The report is expected to be chosen from
            // the XML root: the credit-note report for NotaCreditoElectronica, and the debit-note
            // title for NotaDebitoElectronica.
            Assert.True(ControllerMail.getInstance().savePdf(Registro(titulo, raiz, Rechazada), Xml(raiz, Rechazada), pdf));
            Assert.Contains(titulo, PdfText(pdf));
        }

        [Fact]
        public void SendMailSinServidorSmtpDevuelveFalse()
        {
            // Port 2525 has no sink outside the Procesar test, so here the send is expected to
            // fail and return false rather than throw.
            Assert.False(ControllerMail.getInstance().sendMail(Registro(RegistroHistorial.TIPO_DOC_FACTURA, "FacturaElectronica", Aceptada)));
        }
    }
}
