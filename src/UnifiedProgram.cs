using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

namespace PrilaVia
{
    internal static class UnifiedProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Adds TLS 1.2 to the enabled protocols without dropping others. Runtimes that reject
            // the flag keep their defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var dnsSkip = args.Any(a => string.Equals(a, "--no-dns", StringComparison.OrdinalIgnoreCase));
            UnifiedDns.SkipByUser = dnsSkip;
            var directFirst = UnifiedDirect.FromArguments(args);
            UnifiedDirect.Set(directFirst);
            UnifiedEdition.ReportInScan = true;
            string endpointError = null;
            // A bad endpoint argument is only remembered here. The elevated helper below runs
            // regardless, and only the interactive path reports the error and exits with 1.
            try { var endpoint = UnifiedUpdate.EndpointFromArguments(args); if (endpoint != null) UnifiedUpdate.Endpoint = endpoint; }
            catch (InvalidDataException ex) { endpointError = ex.Message; }
            // The elevated service helper returns before any UI, DNS policy or user check.
            if (args.Contains("--finish-service-elevated")) return MilelixFinishStep.RunElevatedHelper(args);
            if (endpointError != null) { MessageBox.Show(endpointError, "درسان", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
            UnifiedDns.PolicyEnabled = true;
            // The scan's endpoints and the DNS resolvers come from the same settings file as the troubleshooter's.
            MilelixNetworkSettings.Load();
            var dataSid = args.FirstOrDefault(item => item.StartsWith("--data-user-sid="));
            // When a data-user SID is passed, the process must run as that user. A mismatch shows
            // the message and exits with 1 before the form opens.
            try { if (dataSid != null) MilelixDataFiles.RequireSameUser(dataSid.Substring("--data-user-sid=".Length)); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "درسان", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
            using (var form = new UnifiedForm(args.Contains("--run"), dnsSkip, directFirst) { AutoRestoreDns = args.Contains("--restore-dns"), AutoSwitch64 = args.Contains("--switch-to-64"), ToolUpdateSkip = UnifiedToolUpdate.SkipFor(args, Environment.UserInteractive) }){ Application.Run(form); }
            return 0;
        }
        internal static bool IsAdmin() { using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
    }
}
