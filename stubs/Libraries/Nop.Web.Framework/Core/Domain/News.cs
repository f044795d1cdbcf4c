// Stand-in for the host's Nop.Core.Domain.News types: written from the plug-ins' callers.
using System;
using Nop.Core;

namespace Nop.Core.Domain.News
{
    public class NewsItem : BaseEntity
    {
        public int LanguageId { get; set; }
        public string Title { get; set; }
        public string Short { get; set; }
        public string Full { get; set; }
        public bool Published { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
