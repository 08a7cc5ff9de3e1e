/*
 * Builds the PDF of a document with iTextSharp. The subclasses choose the title and the parties
 * and call PdfComprobante.write. write lays out the logos, the title, the key data, the parties,
 * the payment line, a four-column table of lines, and the total with the memo and legend. The
 * output path, orientation and copy flag are fixed in the constructor.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Model.Entities;
using System.IO;
using System.Linq;

namespace Reports
{
    /// <summary>A document on one page: the logos, the title, the parties, the lines and the total.</summary>
    public abstract class PdfComprobante
    {
        private string path;
        private bool horizontal;
        private bool copia;

        protected PdfComprobante(string path, bool horizontal, bool copia)
        {
            this.path = path;
            this.horizontal = horizontal;
            this.copia = copia;
        }

        /// <summary>
        /// Overwrites any file at the path (FileMode.Create). Returns true, and every failure
        /// surfaces as an exception.
        /// </summary>
        protected bool write(string titulo, ComprobanteElectronico documento, EmpresaCR emisor, EmpresaCR receptor, Imagen system, Imagen logo, string leyenda)
        {
            // CP1252 covers the accented letters of the Spanish titles. The font is not embedded.
            BaseFont helvetica = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            Font font = new Font(helvetica, 9);
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                // horizontal turns Letter paper to landscape.
                Document pdf = new Document(horizontal ? PageSize.Letter.Rotate() : PageSize.Letter);
                PdfWriter.GetInstance(pdf, stream);
                // Content may only be added after Open. Close then finishes the PDF before the
                // using block disposes the stream.
                pdf.Open();
                // Prints the system image first, then the logo, and skips either one when it or
                // its bytes are null.
                foreach (Imagen imagen in new[] { system, logo }.Where(i => i?.Datos != null))
                {
                    Image image = Image.GetInstance(imagen.Datos);
                    // Shrinks or grows the image to fit 80×80 points and keeps its proportions.
                    image.ScaleToFit(80, 80);
                    pdf.Add(image);
                }
                pdf.Add(new Paragraph(copia ? $"{titulo} (COPIA)" : titulo, new Font(helvetica, 14)));
                pdf.Add(new Paragraph($"Clave: {documento.Clave}\nNúmero: {documento.NumeroConsecutivo}\nFecha: {documento.FechaEmision}", font));
                pdf.Add(new Paragraph($"Emisor: {emisor?.Nombre} ({emisor?.Identificacion}) {emisor?.CorreoElectronico}", font));
                pdf.Add(new Paragraph($"Receptor: {receptor?.Nombre} ({receptor?.Identificacion}) {receptor?.CorreoElectronico}\n{receptor?.OtrasSenas}", font));
                // documento.Otros must not be null here. ComprobanteElectronico creates an
                // instance by default.
                pdf.Add(new Paragraph($"Medio de pago: {documento.MedioPago}  Plazo de crédito: {documento.PlazoCredito}  Términos: {documento.Otros.Terminos}", font));
                PdfPTable lineas = new PdfPTable(4) { WidthPercentage = 100, SpacingBefore = 8 };
                // Four header cells, then four cells per line, fill the table row by row. Two
                // lines make 12 cells, that is three rows. A null Lineas list would throw.
                new[] { "Cantidad", "Detalle", "Precio unitario", "Total" }
                    .Concat(documento.Lineas.SelectMany(l => new[] { l.Cantidad, l.Detalle, l.PrecioUnitario, l.MontoTotalLinea }))
                    .ToList().ForEach(celda => lineas.AddCell(new Phrase(celda, font)));
                pdf.Add(lineas);
                pdf.Add(new Paragraph($"Total: {documento.TotalComprobante}\n{documento.Memo}\n{leyenda}", font));
                pdf.Close();
            }
            return true;
        }
    }

    public class PdfReport : PdfComprobante
    {
        public PdfReport(string path, bool horizontal, bool copia) : base(path, horizontal, copia)
        {
        }

        public EmpresaCR EmpresaEmisor { get; set; }
        public EmpresaCR EmpresaReceptor { get; set; }
        public FacturaElectronica Factura { get; set; }
        public bool IsNotaDebito { get; set; }

        public bool create(Configuracion configuracion, Imagen system, Imagen logo, string leyenda)
        {
            // The same layout serves invoices and debit notes: only the title changes.
            string titulo = IsNotaDebito ? "Nota de Débito Electrónica" : "Factura Electrónica";
            return write(titulo, Factura, EmpresaEmisor, EmpresaReceptor, system, logo, leyenda);
        }
    }

    public class PdfReportNotaCredito : PdfComprobante
    {
        public PdfReportNotaCredito(string path, bool horizontal, bool copia) : base(path, horizontal, copia)
        {
        }

        public EmpresaCR EmpresaEmisor { get; set; }
        public NotaCreditoElectronica NotaCredito { get; set; }

        public bool create(Configuracion configuracion, Imagen system, Imagen logo, string leyenda)
        {
            // The receiver comes from the parsed note itself, while the issuer comes from the
            // EmpresaEmisor property.
            return write("Nota de Crédito Electrónica", NotaCredito, EmpresaEmisor, NotaCredito.Receptor, system, logo, leyenda);
        }
    }
}
