/*
 * An Entity Framework Core context that serves as the plugin's data layer for its one table, and
 * also implements the platform's IDbContext. OnModelCreating applies StyleEditorRecordMap, so the
 * model holds only that entity. Install turns the model into a create script and runs it.
 * Uninstall drops the table by the entity's class name. ExecuteSqlCommand runs raw SQL inside its
 * own transaction, applying any timeout given just for that call.
 */
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Plugin.LorviFen.StyleEditor.Domain;
using Nop.Web.Framework.Infrastructure.Extensions;
using System;
using System.Linq;

namespace Nop.Plugin.LorviFen.StyleEditor.Data
{
    public class StyleEditorContext : DbContext, IDbContext
    {
        #region Ctor

        public StyleEditorContext(DbContextOptions<StyleEditorContext> options) : base(options)
        {
        }

        #endregion
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The context declares no DbSet properties, so this map is how StyleEditorRecord
            // enters the model; without it, GenerateCreateScript would produce no table.
            modelBuilder.ApplyConfiguration(new StyleEditorRecordMap());

            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Hands back the base DbSet only for BaseEntity types, and only types in the model built
        /// above can be queried.
        /// </summary>
        public virtual DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }
        /// <summary>
        /// Create database script
        /// </summary>
        /// <returns>SQL to generate database</returns>
        public virtual string GenerateCreateScript()
        {
            // The script is built from the model set up in OnModelCreating, so it creates exactly
            // the tables mapped there; Install runs it.
            return Database.GenerateCreateScript();
        }

        public virtual IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters) where TQuery : class
        {
            throw new NotImplementedException();
        }

        public virtual IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            throw new NotImplementedException();
        }

        public virtual int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            // Each call opens its own transaction unless asked not to. If the command throws,
            // disposal without Commit rolls it back.
            var previousTimeout = Database.GetCommandTimeout();
            // A null timeout reapplies the current value, so the command runs with whatever
            // timeout the context already had.
            Database.SetCommandTimeout(timeout ?? previousTimeout);
            using (var transaction = doNotEnsureTransaction ? null : Database.BeginTransaction())
            {
                var result = Database.ExecuteSqlCommand(sql, parameters);
                transaction?.Commit();
                // Restores the earlier timeout so that later commands on this scoped context are
                // not affected by this call's value.
                Database.SetCommandTimeout(previousTimeout);
                return result;
            }
        }

        public virtual void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            throw new NotImplementedException();
        }

        #region Methods

        /// <summary>
        /// Install plugin
        /// </summary>
        public void Install()
        {
            // The table is created from the generated script at install time, not through
            // migrations.
            this.ExecuteSqlScript(this.GenerateCreateScript());
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public void Uninstall()
        {
            // The table name comes from nameof, just as ToTable does in StyleEditorRecordMap, so
            // renaming the class keeps both in step.
            this.DropPluginTable(nameof(StyleEditorRecord));
        }

        #endregion
    }
}
