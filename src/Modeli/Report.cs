/*
 * One report row per activation. ExpirationDate and LastUsage may hold DateTime.MinValue when no
 * matching record exists. NumOfDevices is the key's allowed device count, and ActivationCount is
 * how many activations share the key.
 */
using System;

namespace UsageReport.Modeli
{
    public class Report
    {
        public int LabelId { get; set; }

        public string LabelName { get; set; }

        public string Lic { get; set; }

        public string Mac { get; set; }

        public DateTime ActivationDate { get; set; }

        public int NumOfDevices { get; set; }

        public int LicDuration { get; set; }

        public DateTime LastUsage { get; set; }

        public int ActivationCount { get; set; }

        public string ProductName { get; set; }

        public int MonthsUsed { get; set; }

        public DateTime ExpirationDate { get; set; }

        public LicStatus Status { get; set; }
    }
}
