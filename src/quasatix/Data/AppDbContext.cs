/*
 * Entity Framework context exposing ten tables. OnModelCreating maps seven entities to explicit
 * table names, then lowercases every table name, including the default names that come from DbSet
 * properties. The SQL it generates therefore always uses lowercase table names, whatever the
 * casing of the entity or property names.
 */
using System;
using quasatix.Models;
using Microsoft.EntityFrameworkCore;

namespace quasatix.Data
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options) { }
        public DbSet<User> Users { get; set; } = null!;
        public DbSet<Pressure> Pressures { get; set; } = null!;
        public DbSet<Spot> Spots { get; set; } = null!;
        public DbSet<Battery> Batteries { get; set; } = null!;
        public DbSet<QrAuth> QrAuths { get; set; } = null!;
        public DbSet<WaQueue> WaQueues { get; set; } = null!;
        public DbSet<WaSpvNumber> WaSpvNumbers { get; set; } = null!;
        public DbSet<AuthLog> AuthLogs { get; set; } = null!;
        public DbSet<FlowData> FlowDatas { get; set; } = null!;
        public DbSet<Signal> Signals { get; set; } = null!;
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base call runs first, so the lowercasing loop sees the model's finished table
            // names.
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<Pressure>().ToTable("pressure");
            modelBuilder.Entity<Spot>().ToTable("spot");
            modelBuilder.Entity<Battery>().ToTable("battery");
            modelBuilder.Entity<QrAuth>().ToTable("qrauth");
            modelBuilder.Entity<WaQueue>().ToTable("waqueue");
            modelBuilder.Entity<WaSpvNumber>().ToTable("waspvnumber");
            modelBuilder.Entity<AuthLog>().ToTable("auth_logs");

            // Runs after the explicit ToTable calls. It leaves those names as they are, since they
            // are already lowercase, and turns defaults such as Users into users and FlowDatas
            // into flowdatas.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                var tableName = entity.GetTableName();
                // Types not mapped to any table return null here and are skipped.
                if (tableName != null)
                {
                    entity.SetTableName(tableName.ToLower());
                }
            }
        }
    }
}
