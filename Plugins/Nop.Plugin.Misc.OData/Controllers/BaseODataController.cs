/*
 * Gives each entity type an OData endpoint over the host's repository. Get returns the table as a
 * queryable, so EnableQuery applies the client's filter, sort and paging before the query runs,
 * and Get by key wraps the matching row as a SingleResult. Post, Patch and Delete write through
 * the same repository. That repository is resolved from the request's services on each access, so
 * derived controllers need no constructor. Every action requires a Bearer token.
 */
using System.Linq;
using Microsoft.AspNet.OData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Data;

namespace Nop.Plugin.Misc.OData.Controllers
{
    /// <summary>
    /// One entity set over the host's repository: query, read by key, create, update, delete
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public abstract class BaseODataController<TEntity> : ODataController where TEntity : BaseEntity
    {
        protected IRepository<TEntity> Repository => Resolve<IRepository<TEntity>>();

        protected T Resolve<T>()
        {
            return HttpContext.RequestServices.GetRequiredService<T>();
        }

        [EnableQuery]
        public virtual IActionResult Get()
        {
            return Ok(Repository.Table);
        }

        [EnableQuery]
        public virtual IActionResult Get([FromODataUri] int key)
        {
            return Ok(SingleResult.Create(Repository.Table.Where(x => x.Id == key)));
        }

        public virtual IActionResult Post([FromBody] TEntity entity)
        {
            if (entity == null || !ModelState.IsValid)
                return BadRequest(ModelState);

            Repository.Insert(entity);
            return Created(entity);
        }

        /// <summary>
        /// Only the properties the client sent are copied onto the loaded entity. A key with no row
        /// gives 404 before anything is written.
        /// </summary>
        public virtual IActionResult Patch([FromODataUri] int key, Delta<TEntity> delta)
        {
            var entity = Repository.GetById(key);
            if (entity == null)
                return NotFound();

            delta.Patch(entity);
            Repository.Update(entity);
            return Updated(entity);
        }

        public virtual IActionResult Delete([FromODataUri] int key)
        {
            var entity = Repository.GetById(key);
            if (entity == null)
                return NotFound();

            Repository.Delete(entity);
            return NoContent();
        }
    }
}
