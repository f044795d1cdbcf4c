// Stand-in for the host's Nop.Core.Domain.Topics types: written from the plug-ins' callers.
using Nop.Core;

namespace Nop.Core.Domain.Topics
{
    /// <summary>
    /// Keeps only a few of the host's Topic properties.
    /// </summary>
    public class Topic : BaseEntity
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public bool Published { get; set; }
        public int TopicTemplateId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TopicTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string ViewPath { get; set; }
        public int DisplayOrder { get; set; }
    }
}
