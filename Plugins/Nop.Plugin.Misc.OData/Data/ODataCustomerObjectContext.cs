/*
 * Provides the Entity Framework Core context that owns the ODataCustomers table, built from
 * ODataCustomerRecordMap. Install creates the table by running the script that EF generates from
 * the model, and Uninstall drops that table by name. The context also implements the platform's
 * IDbContext, but only the RawSqlString overload of ExecuteSqlCommand runs SQL. That overload
 * wraps the command in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Plugin.Misc.OData.Domain;

namespace Nop.Plugin.Misc.OData.Data
{
    public class ODataCustomerObjectContext : DbContext, IDbContext 
    {
       
        public ODataCustomerObjectContext(DbContextOptions<ODataCustomerObjectContext> options) : base(options)
        {
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The map must be applied before the model is finalized, or the entity gets EF's
            // default table name and columns.
            modelBuilder.ApplyConfiguration(new ODataCustomerRecordMap());
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Hides the base Set so that only BaseEntity types can be requested through IDbContext.
        /// </summary>
        public new DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }

        public void Install()
        {
            // The script comes from GenerateCreateScript, so it covers every entity mapped in
            // OnModelCreating.
            this.ExecuteSqlScript(this.GenerateCreateScript());
        }
        public void Uninstall()
        {
            // The table name must match the one set in ODataCustomerRecordMap.
            this.Database.ExecuteSqlCommand("drop table ODataCustomers");           
            this.SaveChanges();
        }

        public IList<TEntity> ExecuteStoredProcedureList<TEntity>(string commandText, params object[] parameters) where TEntity : BaseEntity, new()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<TElement> SqlQuery<TElement>(string sql, params object[] parameters)
        {
            throw new NotSupportedException();
        }

        public int ExecuteSqlCommand(string sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            throw new NotSupportedException();
        }

        public string GenerateCreateScript()
        {            
            return this.Database.GenerateCreateScript();

        }

        public IQueryable<TQuery> QueryFromSql<TQuery>(string sql) where TQuery : class
        {
            throw new NotSupportedException();
        }

        public IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            throw new NotSupportedException();
        }

        public  int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            // This opens a new transaction every time, whatever doNotEnsureTransaction says. If
            // the command throws, the transaction is disposed without Commit and rolls back.
            using (var transaction = this.Database.BeginTransaction())
            {
                var result = this.Database.ExecuteSqlCommand(sql, parameters);
                transaction.Commit();
                return result;
            }
        }

        public void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            throw new NotSupportedException();
        }

        public IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters)
            where TQuery : class
        {
            throw new NotSupportedException();
        }
    }
}
