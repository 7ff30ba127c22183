using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// One active network adapter whose DNS the repair may set. Id is the adapter's GUID
    /// (NetworkInterface.Id); ToString is the text the DNS dialog's list shows.
    /// </summary>
    internal sealed class MilelixDnsAdapter
    {
        internal string Id;
        internal string Name;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// One answer for one host name, from the system resolver or from one DNS server. Matches is
    /// true only when the answer's IPv4 addresses are exactly the expected address.
    /// </summary>
    internal sealed class MilelixDnsAnswer
    {
        internal string Server;
        internal string Host;
        internal string[] Addresses = new string[0];
        internal string Error;
        internal bool Matches;
        internal long Milliseconds;

        internal string Text
        {
            get
            {
                string found = Error ?? (Addresses.Length == 0 ? "بدون نشانی" : string.Join("، ", Addresses));
                return (Matches ? "✓ " : "✗ ") + Host + " ← " + found + " (" + Milliseconds + " ms)";
            }
        }
    }

    /// <summary>
    /// The read-only DNS check: the system's answers and each resolver's answers for the product's
    /// host names, judged against the expected address.
    /// </summary>
    internal sealed class MilelixDnsScan
    {
        internal string Expected = "";
        internal readonly List<MilelixDnsAnswer> SystemAnswers = new List<MilelixDnsAnswer>();
        internal readonly List<MilelixDnsAnswer> ServerAnswers = new List<MilelixDnsAnswer>();

        /// <summary>The system lookup of every host gives the expected address.</summary>
        internal bool Healthy
        {
            get { return SystemAnswers.Count > 0 && SystemAnswers.All(a => a.Matches); }
        }

        /// <summary>The resolvers whose answers for every host give the expected address, in the configured order.</summary>
        internal string[] WorkingServers
        {
            get
            {
                return ServerAnswers.Select(a => a.Server).Distinct()
                    .Where(s => ServerAnswers.Where(a => a.Server == s).All(a => a.Matches)).ToArray();
            }
        }

        /// <summary>The evidence as plain lines, to show, copy and log.</summary>
        internal string Describe()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("آی‌پی درست دامنه‌ها: " + Expected);
            text.AppendLine("DNS ویندوز (همان که برنامه‌ها می‌بینند):");
            foreach (MilelixDnsAnswer a in SystemAnswers) text.AppendLine("  " + a.Text);
            foreach (string server in ServerAnswers.Select(a => a.Server).Distinct())
            {
                text.AppendLine("DNS " + server + ":");
                foreach (MilelixDnsAnswer a in ServerAnswers.Where(x => x.Server == server)) text.AppendLine("  " + a.Text);
            }
            string[] working = WorkingServers;
            text.AppendLine(Healthy ? "نتیجه: DNS ویندوز دامنه‌ها را درست به آی‌پی درسان‌دسک می‌رساند."
                : "نتیجه: DNS ویندوز دامنه‌ها را به آی‌پی درست نمی‌رساند.");
            text.Append("DNSهای پاسخ‌گوی درست: " + (working.Length == 0 ? "هیچ‌کدام" : string.Join("، ", working)));
            return text.ToString();
        }
    }
}
