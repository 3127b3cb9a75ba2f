/*
 * EF Core context over SQLite that also serves as the services' IDataContext, with lazy-loading
 * proxies turned on.
 */
using Microsoft.EntityFrameworkCore;
using VallaLio.Business.Spec.Domain.SpecContext;
using VallaLio.Seed.NLayer.Data;

namespace VallaLio.Business.Spec.Data.Context
{
    public class SpecContext : DbContext, IDataContext
    {
        private readonly string connectionString;

        public SpecContext(string connectionString = "Data Source=spec.db")
        {
            // Stored before EnsureCreated because EnsureCreated configures the context through
            // OnConfiguring, which reads this field. EnsureCreated builds the schema only when the
            // database does not exist yet.
            this.connectionString = connectionString;
            Database.EnsureCreated();
        }

        public DbSet<SpecificationDomain> SpecDomains { get; set; }
        public DbSet<SpecificationTemplate> SpecTemplates { get; set; }
        public DbSet<SpecificationAttribute> SpecAttributes { get; set; }
        public DbSet<SpecificationInstance> SpecInstances { get; set; }
        public DbSet<SpecificationSelector> SpecSelectors { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            options.UseLazyLoadingProxies().UseSqlite(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder model)
        {
            // Attributes link to their template only through SpecTemplateId. The instance's two
            // self references have no inverse collection, and attribute values are owned rows with
            // a shadow Id key.
            model.Entity<SpecificationTemplate>().HasMany(t => t.SpecAttributes).WithOne().HasForeignKey(a => a.SpecTemplateId);
            model.Entity<SpecificationInstance>(i =>
            {
                i.HasOne(x => x.SpecInstanceLeft).WithMany();
                i.HasOne(x => x.SpecInstanceRight).WithMany();
                i.OwnsMany(x => x.SpecInstanceAttributeValues, v => v.HasKey("Id"));
            });
        }
    }
}
