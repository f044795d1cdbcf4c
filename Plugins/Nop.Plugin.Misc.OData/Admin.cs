/*
 * Plain data holder whose only member is an integer Id.
 */
namespace Nop.Plugin.Misc.OData
{
    public class Admin
    {
        public int Id { get; set; }
    }
}
