/*
 * Polls the tax authority for every pending history record and mails the outcome. Procesar
 * requires the status keys to be set first, then selects records that are sent, in process or
 * still missing their email. It queries the status through the invoice or credit note service, and
 * when the query succeeds it mails an acceptance or rejection based on the record's updated
 * status. Each record is saved with the send result. Failures on one record are logged and the
 * loop moves on.
 */
using Model.Concrete;
using Model.Entities;
using Model.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace TareaSeguimientoHistorial
{
    public class ControllerSeguimientoHistorial
    {
        /// <summary>
        /// Set by the caller before Procesar; the values are compared against EstatusFactura.
        /// </summary>
        public string ESTATUS_ENVIADO { get; set; }
        public string ESTATUS_EN_PROCESO { get; set; }
        public string ESTATUS_ACEPTADO { get; set; }
        public string ESTATUS_RECHAZADO { get; set; }

        public ControllerSeguimientoHistorial()
        {
        }

        public void Procesar()
        {
            // Clears the shared log, so each run's log holds only this run.
            LogRepository.clear();
            if(string.IsNullOrEmpty(ESTATUS_EN_PROCESO) ||
                string.IsNullOrEmpty(ESTATUS_ACEPTADO) ||
                string.IsNullOrEmpty(ESTATUS_RECHAZADO)
                )
            {
                throw new Exception("Defina las claves de los estatus en el archivo .config");
            }
            DateTime t1 = DateTime.Now;
            EFRegistroHistorialRepository registroRepository = new EFRegistroHistorialRepository();
            EFEmpresaCRRepository ec = new EFEmpresaCRRepository();
            EFConfiguracionRepository cr = new EFConfiguracionRepository();
            FacturaElectronicaServices consultarHacienda01 = new FacturaElectronicaServices(ec, cr);
            NotaCreditoElectronicaServices consultarHacienda02 = new NotaCreditoElectronicaServices(ec, cr);

            // Records whose email was never sent are retried on every run, whatever their status.
            List<RegistroHistorial> registros =
                registroRepository.getAll().Where(r =>
                r.EstatusFactura == ESTATUS_EN_PROCESO ||
                r.EstatusFactura == ESTATUS_ENVIADO ||
                r.CorreoElectronicoEnviado == false
                ).ToList();

            int i = 0;

            foreach (RegistroHistorial r in registros)
            {
                try
                {
                    // i is incremented inside the interpolation, so the first entry logs "1/N".
                    LogRepository.append($"{i = i + 1}/{registros.Count()}");
                    if (r == null)
                    {
                        continue;
                    }

                    bool consulta = false;

                    LogRepository.append($"Analizando: [{r.Clave}]");
                    if (r.TipoDocumento == RegistroHistorial.TIPO_DOC_FACTURA)
                    {
                        LogRepository.append($"Tipo de documento: [FACTURA]");
                        // Result blocks until the asynchronous query finishes; document types
                        // other than the two handled leave consulta false and the record
                        // untouched.
                        consulta = consultarHacienda01.Consultar(r).Result;

                    }
                    if (r.TipoDocumento == RegistroHistorial.TIPO_DOC_NOTACREDITO)
                    {
                        LogRepository.append($"Tipo de documento: [TIPO_DOC_NOTACREDITO]");
                        consulta = consultarHacienda02.Consultar(r).Result;

                    }

                    LogRepository.append($"Consulta del estatus: [{consulta}]");
                    if (consulta)
                    {
                        bool enviado = false;
                        LogRepository.append($"Nuevo estatus del estatus: [{r.EstatusFactura}]");

                        // EstatusFactura is read after Consultar, so the status the query leaves
                        // on r decides which mail is sent.
                        LogRepository.append($"EnvioMail Comparacion 1 - {r.EstatusFactura.ToLower().StartsWith(ESTATUS_ACEPTADO.ToLower())}");
                        LogRepository.append($"EnvioMail Comparacion 2 - {r.EstatusFactura.ToLower().StartsWith(ESTATUS_RECHAZADO.ToLower())}");

                        // Case-insensitive prefix match: any status that begins with the accepted
                        // key, whatever follows, counts as accepted.
                        if (r.EstatusFactura.ToLower().StartsWith(ESTATUS_ACEPTADO.ToLower()))
                        {
                            enviado = sendMail(r,true);
                        }

                        if (r.EstatusFactura.ToLower().StartsWith(ESTATUS_RECHAZADO.ToLower()))
                        {
                            enviado = sendMail(r,false);
                        }

                        // When neither prefix matches, the record is still saved with
                        // CorreoElectronicoEnviado false, so it is picked up again next run.
                        r.CorreoElectronicoEnviado = enviado;
                        registroRepository.update(r);
                    }
                }
                catch (Exception ex)
                {

                    // A null EstatusFactura or a failed update ends up here and skips only this
                    // record.
                    LogRepository.append($"Error al procesar registro.{ex}");
                }
            }
            DateTime t2 = DateTime.Now;
            LogRepository.append($"Fin del proceso.Inicio: {t1} - Fin: {t2}");
        }
       


        private bool sendMail(RegistroHistorial registro, bool aceptado)
        {
            return ControllerMail.getInstance().sendMail(registro, aceptado);
        }

    }
}
