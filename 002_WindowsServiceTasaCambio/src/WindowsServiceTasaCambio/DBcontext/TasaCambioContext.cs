using System.Data.Entity;
using WindowsServiceTasaCambio.Modelos;

namespace WindowsServiceTasaCambio.DBcontext
{
    /// <summary>
    /// The connection string is passed in by the caller; this context does not read configuration
    /// itself.
    /// </summary>
    internal class TasaCambioContext : DbContext
    {
        // Constructor que acepta la cadena de conexión
        public TasaCambioContext(string connectionString)
            : base(connectionString)
        {
        }

        // DbSet que representa la tabla "TASA_CAMBIO" en la base de datos
        public DbSet<TasaCambio> TasasDeCambio { get; set; }
        /// <summary>
        /// The set takes its name from the type; the table name still follows Entity Framework's
        /// default convention.
        /// </summary>
        public DbSet<PARAMETROS> PARAMETROS { get; set; }


        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Required because Entity Framework looks only for Id or PARAMETROSId; without this,
            // model building fails for lack of a key.
            modelBuilder.Entity<PARAMETROS>().HasKey(p => p.IDPARAMETROS);
        }
    }
}
