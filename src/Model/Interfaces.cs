/*
 * Read-only lookups of the single configuration, system image and company. The EF repositories
 * implement them, and FacturaElectronicaServices receives the company and configuration ones.
 */
using Model.Entities;

namespace Model.Interfaces
{
    public interface IConfiguracionRepository
    {
        Configuracion getConfiguracion();
    }

    public interface IImagenRepository
    {
        Imagen getSystemImage();
    }
}

namespace Model.Abstract
{
    public interface IEmpresaCRRepository
    {
        EmpresaCR getEmpresa();
    }
}
