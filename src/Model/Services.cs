/*
 * Asks Hacienda for the status of one document. It reads the configuration and the company, posts
 * a password-grant form to UrlToken, then sends GET UrlRecepcion/clave with the bearer token. Its
 * results are written into the record passed in, which it does not save. A non-success HTTP status
 * is logged and gives false. A null configuration or company, a network error, or JSON without the
 * expected fields throws instead.
 */
using Model.Abstract;
using Model.Concrete;
using Model.Entities;
using Model.Interfaces;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Model.Services
{
    /// <summary>Asks Hacienda for the status of a document: a token for the company's user, then the status of its clave.</summary>
    public class FacturaElectronicaServices
    {
        /// <summary>
        /// One client is shared by every instance and call, instead of a new client per request.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private IEmpresaCRRepository empresaRepository;
        private IConfiguracionRepository configuracionRepository;

        public FacturaElectronicaServices(IEmpresaCRRepository empresaRepository, IConfiguracionRepository configuracionRepository)
        {
            this.empresaRepository = empresaRepository;
            this.configuracionRepository = configuracionRepository;
        }

        /// <summary>
        /// Fetches a new token for every record it checks. Returns true only after the status has
        /// been stored.
        /// </summary>
        public async Task<bool> Consultar(RegistroHistorial registro)
        {
            Configuracion configuracion = configuracionRepository.getConfiguracion();
            EmpresaCR empresa = empresaRepository.getEmpresa();
            HttpResponseMessage token = await http.PostAsync(configuracion.UrlToken, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = configuracion.ClientId,
                ["username"] = empresa.UsuarioHacienda,
                ["password"] = empresa.ClaveHacienda
            }));
            if (!token.IsSuccessStatusCode)
            {
                LogRepository.append($"Hacienda no dio el token: {(int)token.StatusCode}");
                return false;
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"{configuracion.UrlRecepcion}/{registro.Clave}"))
            {
                // GetProperty throws KeyNotFoundException if the token JSON has no access_token.
                string accessToken = JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                HttpResponseMessage response = await http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    LogRepository.append($"Hacienda no consultó [{registro.Clave}]: {(int)response.StatusCode}");
                    return false;
                }
                JsonElement estado = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
                // "ind-estado" is required: if it is absent the call throws. In that case the
                // record is left untouched, because this assignment has not yet run.
                registro.EstatusFactura = estado.GetProperty("ind-estado").GetString();
                // The response XML is optional. It is decoded from base64 and read as UTF-8.
                if (estado.TryGetProperty("respuesta-xml", out JsonElement respuesta))
                {
                    registro.RespuestaXml = Encoding.UTF8.GetString(Convert.FromBase64String(respuesta.GetString()));
                }
                return true;
            }
        }
    }

    /// <summary>Credit notes are queried the same way.</summary>
    public class NotaCreditoElectronicaServices : FacturaElectronicaServices
    {
        /// <summary>
        /// Adds nothing, so credit notes are queried exactly like invoices.
        /// </summary>
        public NotaCreditoElectronicaServices(IEmpresaCRRepository empresaRepository, IConfiguracionRepository configuracionRepository)
            : base(empresaRepository, configuracionRepository)
        {
        }
    }
}
