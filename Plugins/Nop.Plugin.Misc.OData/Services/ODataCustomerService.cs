/*
 * Reads and writes API user records through the platform repository for ODataCustomerRecord. The
 * controller calls GetUser first to block duplicate names and then calls CreateUser with a hash
 * and salt it has already computed. GetUsers returns every record for in-memory paging, and
 * DeleteUser removes a record by id.
 */
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.OData.Domain;
using Nop.Plugin.Misc.OData.Utilities;
using Nop.Services.Authentication;
using Nop.Services.Customers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Nop.Plugin.Misc.OData.Services
{
    public class ODataCustomerService : IODataCustomerService
    {
        #region Fields
        private readonly IRepository<Customer> _customers;
        private readonly ICustomerService _customerService;
        private readonly IRepository<ODataCustomerRecord> _odataCustomerRecord;
        #endregion

        #region Constructor
        public ODataCustomerService(
            IRepository<Customer> customers,
            ICustomerService customerService,
            IRepository<ODataCustomerRecord> odataCustomerRecord)
        {
            _customers = customers;
            _customerService = customerService;
            _odataCustomerRecord = odataCustomerRecord;
        }
        #endregion
        /// <summary>
        /// Returns false when userName is empty or null. It also returns false when an existing
        /// record's Password already equals the given value, compared ordinally and ignoring case.
        /// Otherwise it inserts a single record and returns true.
        /// </summary>
        public bool CreateUser(string userName, string password, string privateKey)
        {
            if (!String.IsNullOrEmpty(userName))
            {
                // Loads every record into memory so the password comparison runs in C#.
                var users = _odataCustomerRecord.Table.Select(a => new { a.Id, a.UserName, a.Password, a.PrivateKey }).ToList();
                for (int i = 0; i < 9999; i++)
                {
                    if (!users.Exists(x => x.Password.IsCaseInsensitiveEqual(password)))
                    {
                        _odataCustomerRecord.Insert(new Domain.ODataCustomerRecord()
                        {
                            UserName = userName,
                            Password = password,
                            PrivateKey = privateKey
                        });
                        return true;
                    }
                }
            }
            return false;
        }

        public void DeleteUser(int id)
        {
            // A missing id gives null and nothing is deleted, so repeated deletes do no harm.
            var user = _odataCustomerRecord.GetById(id);
            if (user != null)
            {
                _odataCustomerRecord.Delete(user);
            }
        }

        public ODataCustomerRecord GetUser(string userName)
        {
            // Matches the name exactly, and the first match wins if there are several.
            var query = from it in _odataCustomerRecord.Table
                        where it.UserName == userName
                        select it;
            return query.FirstOrDefault();
        }

        public IList<ODataCustomerRecord> GetUsers()
        {
            // Loads the whole table with no paging or order applied.
            var query = from it in _odataCustomerRecord.Table
                        select it;
            return query.ToList();
        }

        public string UserName(string publicKey)
        {
            throw new NotSupportedException();
        }
    }
}
