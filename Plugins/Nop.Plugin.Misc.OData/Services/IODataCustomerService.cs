using Nop.Plugin.Misc.OData.Domain;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.OData.Services
{
    /// <summary>
    /// API users: customers' emails with a hashed password and its salt
    /// </summary>
    public interface IODataCustomerService
    {
        bool CreateUser(string userName, string password, string privateKey);

        void DeleteUser(int id);

        ODataCustomerRecord GetUser(string userName);

        IList<ODataCustomerRecord> GetUsers();
    }
}
