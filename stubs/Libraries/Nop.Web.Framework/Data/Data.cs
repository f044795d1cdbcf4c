// Stand-in for the host's data layer (Nop.Core.Data, Nop.Data): EF Core 3.1 on one SQLite file.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nop.Core;
using Nop.Data.Extensions;

namespace Nop.Core.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        TEntity GetById(object id);

        void Insert(TEntity entity);

        void Insert(IEnumerable<TEntity> entities);

        void Update(TEntity entity);

        void Update(IEnumerable<TEntity> entities);

        void Delete(TEntity entity);

        void Delete(IEnumerable<TEntity> entities);

        IQueryable<TEntity> Table { get; }
    }
}

namespace Nop.Data
{
    /// <summary>
    /// The members that the host's and the plug-ins' contexts share
    /// </summary>
    public interface IDbContext
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity;

        string GenerateCreateScript();

        IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters) where TQuery : class;

        IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity;

        int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters);

        void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity;
    }

    public class EfRepository<TEntity> : Nop.Core.Data.IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly IDbContext _context;

        public EfRepository(IDbContext context)
        {
            _context = context;
        }

        protected DbSet<TEntity> Entities => _context.Set<TEntity>();

        /// <summary>
        /// Calls SaveChanges directly, so a DbUpdateException surfaces as is and the tracked
        /// changes stay; the host's repository catches it, rolls those changes back and rethrows
        /// with the full error text.
        /// </summary>
        private void Save()
        {
            ((DbContext)_context).SaveChanges();
        }

        public virtual TEntity GetById(object id)
        {
            return Entities.Find(id);
        }

        public virtual void Insert(TEntity entity)
        {
            Entities.Add(entity ?? throw new ArgumentNullException(nameof(entity)));
            Save();
        }

        public virtual void Insert(IEnumerable<TEntity> entities)
        {
            Entities.AddRange(entities);
            Save();
        }

        public virtual void Update(TEntity entity)
        {
            Entities.Update(entity ?? throw new ArgumentNullException(nameof(entity)));
            Save();
        }

        public virtual void Update(IEnumerable<TEntity> entities)
        {
            Entities.UpdateRange(entities);
            Save();
        }

        public virtual void Delete(TEntity entity)
        {
            Entities.Remove(entity ?? throw new ArgumentNullException(nameof(entity)));
            Save();
        }

        public virtual void Delete(IEnumerable<TEntity> entities)
        {
            Entities.RemoveRange(entities);
            Save();
        }

        public virtual IQueryable<TEntity> Table => Entities;
    }

    /// <summary>
    /// Where the SQLite file lives; the host sets it at start
    /// </summary>
    public static class DataSettingsManager
    {
        public static string ConnectionString { get; set; }
    }

    /// <summary>
    /// The host's context: every entity of Nop.Core.Domain, one table each, named after the class
    /// </summary>
    public class NopObjectContext : DbContext, IDbContext
    {
        public NopObjectContext(DbContextOptions<NopObjectContext> options) : base(options)
        {
        }

        /// <summary>
        /// Maps every concrete BaseEntity under Nop.Core.Domain by reflection to a table named
        /// after its class; the host's context instead applies the NopEntityTypeConfiguration
        /// mappings it finds in its assemblies.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var entityTypes = typeof(NopObjectContext).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t) && t.Namespace.StartsWith("Nop.Core.Domain"));
            foreach (var type in entityTypes)
                modelBuilder.Entity(type).ToTable(type.Name);
            modelBuilder.StoreDecimalsAsDouble();
            base.OnModelCreating(modelBuilder);
        }

        public new DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }

        public string GenerateCreateScript()
        {
            return Database.GenerateCreateScript();
        }

        public IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters) where TQuery : class
        {
            return base.Set<TQuery>().FromSqlRaw(sql, parameters);
        }

        public IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            return Set<TEntity>().FromSqlRaw(sql, parameters);
        }

        public int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            // Ignores doNotEnsureTransaction and timeout, so the statement runs with the default
            // timeout and no explicit transaction; the host's context sets the timeout and wraps
            // the statement in a transaction unless told not to.
            return Database.ExecuteSqlCommand(sql, parameters);
        }

        public void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            Entry(entity).State = EntityState.Detached;
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class DbContextExtensions
    {
        /// <summary>
        /// Runs a script statement by statement (statements end with ";" at a line end, or a "GO" line)
        /// </summary>
        public static void ExecuteSqlScript(this IDbContext context, string sql)
        {
            var statements = System.Text.RegularExpressions.Regex.Split(sql, @";\s*\r?\n|^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline)
                .Where(s => !string.IsNullOrWhiteSpace(s));
            foreach (var statement in statements)
                ((DbContext)context).Database.ExecuteSqlRaw(statement);
        }

        public static void DropPluginTable(this IDbContext context, string tableName)
        {
            ((DbContext)context).Database.ExecuteSqlRaw($"DROP TABLE IF EXISTS \"{tableName.Replace("\"", "")}\"");
        }

        /// <summary>
        /// EF Core 3.1 on SQLite can't compare decimals in SQL: store them as double
        /// </summary>
        public static void StoreDecimalsAsDouble(this ModelBuilder modelBuilder)
        {
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                .Where(p => p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?)))
                property.SetValueConverter(property.ClrType == typeof(decimal)
                    ? (ValueConverter)new ValueConverter<decimal, double>(v => (double)v, v => (decimal)v)
                    : new ValueConverter<decimal?, double?>(v => (double?)v, v => (decimal?)v));
        }
    }
}

namespace Nop.Data.Mapping
{
    public class NopEntityTypeConfiguration<TEntity> : IEntityTypeConfiguration<TEntity> where TEntity : BaseEntity
    {
        public virtual void Configure(EntityTypeBuilder<TEntity> builder)
        {
        }
    }

    public static class EntityTypeBuilderExtensions
    {
        public static EntityTypeBuilder ToTable(this EntityTypeBuilder builder, string name)
        {
            return RelationalEntityTypeBuilderExtensions.ToTable(builder, name);
        }
    }
}
