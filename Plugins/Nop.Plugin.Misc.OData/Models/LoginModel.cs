/*
 * Holds a user name and password pair with no validation rules.
 */
namespace Nop.Plugin.Misc.OData.Models
{
    public class LoginModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }    
    }
}
