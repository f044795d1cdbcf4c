using Nop.Plugin.Misc.OData.Domain;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.OData.Services
{
    /// <summary>
    /// API users: customers' emails with a hashed password and its salt
    /// </summary>
    public interface IODataCustomerService
    {
        bool CreateUser(string UserName, string PublicKey, string PrivateKey);

        void DeleteUser(int Id);

        ODataCustomerRecord GetUser(string UserName);

        IList<ODataCustomerRecord> GetUsers();
    }
}
