/*
 * Maps the entities to MySQL tables through EF6 and gives each repository its own EFDbContext.
 * Each lookup returns the first matching row, or null. The history repository exposes a live query
 * and saves a record by marking it entirely modified.
 */
using Model.Abstract;
using Model.Entities;
using Model.Interfaces;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;

namespace Model.Concrete
{
    public class EFDbContext : DbContext
    {
        static EFDbContext()
        {
            // schema.sql creates the tables: EF neither creates nor checks the database.
            Database.SetInitializer<EFDbContext>(null);
        }

        public DbSet<RegistroHistorial> RegistroHistorial { get; set; }
        public DbSet<Configuracion> Configuracion { get; set; }
        public DbSet<EmpresaCR> EmpresaCR { get; set; }
        public DbSet<Imagen> Imagen { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would look for pluralised table names rather than the class names.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    public class EFRegistroHistorialRepository
    {
        private EFDbContext context = new EFDbContext();

        public IQueryable<RegistroHistorial> getAll()
        {
            return context.RegistroHistorial;
        }

        public void update(RegistroHistorial registro)
        {
            // Attaches the record to this context and marks every column as changed, so the UPDATE
            // writes all fields and finds the row by Id. This works for a record that was loaded
            // elsewhere or built by hand.
            context.Entry(registro).State = EntityState.Modified;
            context.SaveChanges();
        }
    }

    public class EFEmpresaCRRepository : IEmpresaCRRepository
    {
        private EFDbContext context = new EFDbContext();

        public EmpresaCR getEmpresa()
        {
            // No ordering is applied, so if several companies exist, any one may come back. An
            // empty table gives null.
            return context.EmpresaCR.FirstOrDefault();
        }
    }

    public class EFConfiguracionRepository : IConfiguracionRepository
    {
        private EFDbContext context = new EFDbContext();

        public Configuracion getConfiguracion()
        {
            return context.Configuracion.FirstOrDefault();
        }
    }

    public class EFImagenRepository : IImagenRepository
    {
        private EFDbContext context = new EFDbContext();

        public Imagen getSystemImage()
        {
            // Returns null when no image has Sistema set.
            return context.Imagen.FirstOrDefault(i => i.Sistema);
        }
    }
}
