using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Plugin.DalmeRen.BundledDiscounts.Data.Mapping;
using Nop.Core;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using System;
using System.Linq;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Data
{
    /// <summary>
    /// Object context
    /// </summary>
    public partial class BundledDiscountsObjectContext : DbContext, IDbContext
    {
        public BundledDiscountsObjectContext(DbContextOptions<BundledDiscountsObjectContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new BundledProductMap());
            modelBuilder.ApplyConfiguration(new BundleMasterMap());
            modelBuilder.ApplyConfiguration(new CustomerBundleMap());
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Get DbSet
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <returns>DbSet</returns>
        public virtual new DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }

        /// <summary>
        /// Generate a script to create all tables in the current model
        /// </summary>
        /// <returns>A SQL script</returns>
        public virtual string GenerateCreateScript()
        {
            return Database.GenerateCreateScript();
        }

        /// <summary>
        /// Executes the given SQL against the database
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="doNotEnsureTransaction">true - the transaction creation is not ensured; false - the transaction creation is ensured.</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="parameters">Parameters to use with the SQL</param>
        /// <returns>Number of rows affected</returns>
        public virtual int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            // Stays zero only if the command itself reports no affected rows; any exception
            // propagates before the commit.
            var result = 0;
            //use with transaction
            using (var transaction = Database.BeginTransaction())
            {
                // The command always runs inside its own transaction, whatever
                // doNotEnsureTransaction says, and the timeout is not applied here.
                result = Database.ExecuteSqlCommand(sql, parameters);
                transaction.Commit();
            }

            return result;
        }

        /// <summary>
        /// Creates a LINQ query for the query type based on a raw SQL query
        /// </summary>
        /// <typeparam name="TQuery">Query type</typeparam>
        /// <param name="sql">The raw SQL query</param>
        /// <param name="parameters">The values to be assigned to parameters</param>
        /// <returns>An IQueryable representing the raw SQL query</returns>
        public virtual IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters) where TQuery : class
        {
            return base.Set<TQuery>().FromSqlRaw(sql, parameters);
        }

        /// <summary>
        /// Creates a LINQ query for the entity based on a raw SQL query
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="sql">The raw SQL query</param>
        /// <param name="parameters">The values to be assigned to parameters</param>
        /// <returns>An IQueryable representing the raw SQL query</returns>
        public virtual IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            return Set<TEntity>().FromSqlRaw(sql, parameters);
        }

        /// <summary>
        /// Detach an entity from the context
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="entity">Entity</param>
        public virtual void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            Entry(entity).State = EntityState.Detached;
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public void Install()
        {
            // Wraps the generated script so tables that already exist are skipped and reinstalling
            // does not fail on existing tables.
            try
            {
                //create the table
                var dbScript = GenerateCreateScript().Replace("CREATE TABLE", string.Empty);
                var commands = string.Empty;
                // Each semicolon-separated statement gets its own existence check: with the CREATE
                // TABLE text removed, the statement begins with the table name, and
                // CREATE TABLE IF NOT EXISTS is put back in front of it.
                var statements = dbScript.Split(';');
                for (var i = 0; i < statements.Length; i++)
                {
                    if (!string.IsNullOrEmpty(statements[i].Trim()))
                    {
                        commands += "CREATE TABLE IF NOT EXISTS" + statements[i] + ";";
                        commands += Environment.NewLine;
                    }
                }

                // All guarded statements run together as one script after the loop.
                this.ExecuteSqlScript(commands);
            }

            catch (Exception ex)
            {
                // Only the message is kept; the original exception type and stack trace are not
                // passed on.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public void Uninstall()
        {
            //drop plugin table
            this.DropPluginTable(nameof(CustomerBundleMapping));
            // Tables are dropped one per call, with CustomerBundleMapping dropped first.
            this.DropPluginTable(nameof(BundleMaster));
            this.DropPluginTable(nameof(BundledProductMapping));
        }
    }
}
