/*
 * One activation row for a label. CanBeUsed holds the allowed device count: 1 for single-use keys,
 * otherwise the key's maxuses.
 */
using System;

namespace UsageReport.Modeli
{
    public class License
    {
        public int Id { get; set; }

        public int LabelId { get; set; }

        public string LabelName { get; set; }

        public string Key { get; set; }

        public bool Enabled { get; set; }

        public string Mac { get; set; }

        public DateTime ActivatedAt { get; set; }

        public DateTime Expiration { get; set; }

        public int WillLastFor { get; set; }

        public int CanBeUsed { get; set; }
    }
}
