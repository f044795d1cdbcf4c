// Stand-in for the host's Nop.Core.Domain.Blogs types: written from the plug-ins' callers.
using System;
using Nop.Core;

namespace Nop.Core.Domain.Blogs
{
    public class BlogPost : BaseEntity
    {
        public int LanguageId { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class BlogComment : BaseEntity
    {
        public int BlogPostId { get; set; }
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public string CommentText { get; set; }
        public bool IsApproved { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
