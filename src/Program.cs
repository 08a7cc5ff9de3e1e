/*
 * Registers MySQL as the Entity Framework provider and runs one status-tracking pass, then writes
 * the log to the configured path.
 */
using System;
using System.Configuration;
using MySql.Data.EntityFramework;
using MySql.Data.MySqlClient;
using Model.Concrete;
using System.Data.Entity;
using Model.Entities;

namespace TareaSeguimientoHistorial
{
    /// <summary>
    /// Sets the provider factory, services and migration history context for the
    /// "MySql.Data.MySqlClient" invariant name.
    /// </summary>
    public class MySqlEFConfiguration : System.Data.Entity.DbConfiguration
    {
        public MySqlEFConfiguration()
        {
            SetProviderFactory("MySql.Data.MySqlClient", MySqlClientFactory.Instance);
            SetProviderServices("MySql.Data.MySqlClient", MySqlProviderServices.Instance);
            SetHistoryContext("MySql.Data.MySqlClient",
                (conn, schema) => new MySqlHistoryContext(conn, schema));
        }
    }
    public class Program
    {

        /// <summary>
        /// Any exception, including the missing-status check in Procesar, is appended to the log,
        /// and the finally block saves the log even then.
        /// </summary>
        static void Main(string[] args)
        { 
            string pathlog = "";
            try
            {
                // PathLog comes from appSettings and is the destination passed to
                // LogRepository.save.
                pathlog = ConfigurationManager.AppSettings["PathLog"];
                ControllerSeguimientoHistorial objSeguimiento = new ControllerSeguimientoHistorial();
                //03012020- CARGAMOS LOS ESTATUS
                objSeguimiento.ESTATUS_ENVIADO = EstadosFactura.ENVIADO;
                objSeguimiento.ESTATUS_EN_PROCESO = EstadosFactura.ENVIADO;
                objSeguimiento.ESTATUS_ACEPTADO = EstadosFactura.ACEPTADO;
                objSeguimiento.ESTATUS_RECHAZADO = EstadosFactura.RECHAZADO;

                objSeguimiento.Procesar();
            }
            catch (Exception ex)
            {
                LogRepository.append(ex.ToString());
            }
            finally
            {
                LogRepository.save(pathlog, true);
            }
        }
    }
}
