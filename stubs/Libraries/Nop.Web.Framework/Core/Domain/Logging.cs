// Stand-in for the host's Nop.Core.Domain.Logging types: written from the plug-ins' callers.
using System;

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        /// <summary>
        /// nopCommerce numbers these 20, 30 and 40, and also has Debug and Fatal.
        /// </summary>
        Information = 1,
        Warning = 2,
        Error = 3
    }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }

        public string ShortMessage { get; set; }

        public string FullMessage { get; set; }

        public int? CustomerId { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }

    public class ActivityLog : BaseEntity
    {
        public string SystemKeyword { get; set; }

        public string Comment { get; set; }

        public int? EntityId { get; set; }

        public string EntityName { get; set; }

        public int CustomerId { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
