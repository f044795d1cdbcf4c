/*
 * Extends the core Picture entity with an extra Binary byte array.
 */
using Nop.Core.Domain.Media;

namespace Nop.Plugin.Misc.OData.Models
{
    public class PictureModel : Picture
    {  
        public byte[] Binary { get; set; }
    }
}
