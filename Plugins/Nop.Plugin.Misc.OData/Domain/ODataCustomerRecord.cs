/*
 * Stores one API user in ODataCustomers: name, password hash, and the salt kept as PrivateKey.
 */
using Nop.Core;

namespace Nop.Plugin.Misc.OData.Domain
{
    public class ODataCustomerRecord : BaseEntity
    {  
        public virtual string UserName { get; set; }   
        public virtual string Password { get; set; }      
        public virtual string PrivateKey { get; set; }  
    }
}
