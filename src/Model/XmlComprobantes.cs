/*
 * Turns an electronic document's XML into a ComprobanteElectronico. Elements are matched by local
 * name as direct children, so the root name and namespace don't matter. A missing element gives
 * null, or an empty line list, instead of an error. The three small classes only choose the result
 * type, and the debit/credit-note reader yields a FacturaElectronica.
 */
using Model.Entities;
using System.Linq;
using System.Xml.Linq;

namespace Model.Concrete
{
    /// <summary>Reads an electronic document (any root and namespace) by the local names of its elements.</summary>
    public static class XmlComprobanteElectronico
    {
        /// <summary>
        /// A null parent gives null, so a chain of lookups through missing elements ends in null.
        /// When names repeat, the first match wins.
        /// </summary>
        private static XElement child(XElement element, string name)
        {
            return element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        private static string value(XElement element, string name)
        {
            return child(element, name)?.Value;
        }

        private static EmpresaCR empresa(XElement element)
        {
            return new EmpresaCR
            {
                Nombre = value(element, "Nombre"),
                Identificacion = value(child(element, "Identificacion"), "Numero"),
                CorreoElectronico = value(element, "CorreoElectronico"),
                OtrasSenas = value(child(element, "Ubicacion"), "OtrasSenas")
            };
        }

        public static T read<T>(string xml) where T : ComprobanteElectronico, new()
        {
            // XDocument.Parse throws on malformed XML.
            XElement root = XDocument.Parse(xml).Root;
            // Memo, MedioPago, PlazoCredito and Otros.Terminos are not read here, so they stay
            // null on the result.
            return new T
            {
                Clave = value(root, "Clave"),
                NumeroConsecutivo = value(root, "NumeroConsecutivo"),
                FechaEmision = value(root, "FechaEmision"),
                Emisor = empresa(child(root, "Emisor")),
                Receptor = empresa(child(root, "Receptor")),
                Lineas = (child(root, "DetalleServicio")?.Elements() ?? Enumerable.Empty<XElement>()).Select(l => new LineaDetalle
                {
                    Cantidad = value(l, "Cantidad"),
                    Detalle = value(l, "Detalle"),
                    PrecioUnitario = value(l, "PrecioUnitario"),
                    MontoTotalLinea = value(l, "MontoTotalLinea")
                }).ToList(),
                TotalComprobante = value(child(root, "ResumenFactura"), "TotalComprobante")
            };
        }
    }

    public class XmlFacturaElectronica
    {
        public FacturaElectronica createFromXml(string xml)
        {
            return XmlComprobanteElectronico.read<FacturaElectronica>(xml);
        }
    }

    public class XmlNotaCreditoElectronica
    {
        public NotaCreditoElectronica createFromXml(string xml)
        {
            return XmlComprobanteElectronico.read<NotaCreditoElectronica>(xml);
        }
    }

    /// <summary>
    /// Yields a FacturaElectronica, the type PdfReport prints.
    /// </summary>
    public class XmlNotaDeDebitoCredito
    {
        public FacturaElectronica createFromXml(string xml)
        {
            return XmlComprobanteElectronico.read<FacturaElectronica>(xml);
        }
    }
}
