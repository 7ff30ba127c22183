/*
 * Keeps the network targets the diagnostics probe: a fixed list of endpoints, an expected DNS
 * address and four resolver addresses, held in a process-wide current value that starts as the
 * defaults. Load resets that state, reads the optional service-hosts.xml mapping and then the
 * settings XML, and falls back to defaults with a LoadWarning on failure. Save needs the settings
 * password and writes the XML through a temporary file before replacing current. Serialize,
 * Deserialize and Save all pass through Validate, which makes each endpoint row keep the kind and
 * protocol of the default row at the same index. A small dialog asks for the password before the
 * settings can be changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace PrilaVia
{
    /// <summary>
    /// Copy builds a new endpoint list from each endpoint's own Copy and clones the resolver array,
    /// so a snapshot can be edited without touching the stored value. Endpoints and Resolvers must
    /// not be null, or Copy throws.
    /// </summary>
    internal sealed class MilelixNetworkOptions
    {
        internal List<ServerEndpoint> Endpoints = new List<ServerEndpoint>();
        internal string ExpectedDnsAddress;
        internal string[] Resolvers;

        internal MilelixNetworkOptions Copy()
        {
            return new MilelixNetworkOptions
            {
                Endpoints = Endpoints.Select(e => e.Copy()).ToList(),
                ExpectedDnsAddress = ExpectedDnsAddress,
                Resolvers = (string[])Resolvers.Clone()
            };
        }
    }

    internal static class MilelixNetworkSettings
    {
        /// <summary>
        /// Base64 form of the SHA-256 digest that PasswordMatches compares the entered password
        /// against.
        /// </summary>
        private const string PasswordHash = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        internal const int DefaultLogDays = 1;
        internal const string DefaultExpectedDns = "203.0.113.27";
        /// <summary>
        /// Set by Load when a file could not be read and cleared by Save. A settings failure
        /// overwrites a warning left by the hosts file.
        /// </summary>
        internal static string LoadWarning;
        /// <summary>
        /// Product host names mapped to another host[:port] by the optional service-hosts.xml beside
        /// the settings file; empty means every address the code names is used as it is.
        /// </summary>
        internal static Dictionary<string, string> Hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The static initializer calls Defaults, which asks DiagnosticEngine for the default
        /// endpoint list.
        /// </summary>
        private static MilelixNetworkOptions current = Defaults();

        /// <summary>
        /// The settings file lives in the per-user local application data folder, and HostsPath
        /// sits in the same directory.
        /// </summary>
        internal static string SettingsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Milelix", "PrilaVia", "network-settings.xml");
            }
        }

        internal static string HostsPath { get { return Path.Combine(Path.GetDirectoryName(SettingsPath), "service-hosts.xml"); } }

        /// <summary>
        /// The address to reach for one the code names: a URL keeps its scheme and path and takes
        /// the mapped host and port (the scheme's default when the mapping names none); a bare
        /// "host" or "host:port" takes the mapped host and keeps its own port.
        /// </summary>
        internal static string Service(string address)
        {
            // When the mapping is parsed under https, a mapped port of 443 also counts as default
            // and gives -1. So an http URL mapped to "localhost:443" ends up on port 80.
            string to; Uri url, target;
            if (address == null) return null;
            if (address.Contains("://"))
            {
                if (!Uri.TryCreate(address, UriKind.Absolute, out url) || !Hosts.TryGetValue(url.Host, out to)) return address;
                target = new Uri("https://" + to);
                return new UriBuilder(url) { Host = target.Host, Port = target.IsDefaultPort ? -1 : target.Port }.Uri.AbsoluteUri;
            }
            int colon = address.LastIndexOf(':');
            string host = colon > 0 ? address.Substring(0, colon) : address;
            if (!Hosts.TryGetValue(host, out to)) return address;
            return new Uri("https://" + to).Host + (colon > 0 ? address.Substring(colon) : "");
        }

        /// <summary>
        /// Reads &lt;MilelixServiceHosts version="1"&gt; with &lt;Host name="downloads.example"
        /// address="127.0.0.1:8443"/&gt; rows; a row without a plain host[:port] address on this machine
        /// (localhost, 127.x.x.x, ::1) is refused.
        /// </summary>
        internal static Dictionary<string, string> ParseHosts(string xml)
        {
            // With a null XmlResolver and DtdProcessing.Prohibit, no DTD is processed and nothing
            // external is fetched. Input over 65536 characters fails to load, and a null string is
            // read as empty, which fails to load as well.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml ?? ""),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 }))
                document.Load(reader);
            XmlElement root = document.DocumentElement;
            // A wrong root name or version throws IOException, which Load catches and turns into
            // LoadWarning.
            if (root == null || root.Name != "MilelixServiceHosts" || root.GetAttribute("version") != "1")
                throw new IOException("قالب فایل نشانی سرویس‌ها پشتیبانی نمی‌شود.");
            Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // SelectNodes("Host") finds only direct child Host elements of the root.
            foreach (XmlElement e in root.SelectNodes("Host").Cast<XmlElement>())
            {
                string name = e.GetAttribute("name").Trim(), to = e.GetAttribute("address").Trim();
                Uri check;
                IPAddress ip;
                if (name.Length == 0 || !Uri.TryCreate("https://" + to, UriKind.Absolute, out check) || check.PathAndQuery != "/" || check.UserInfo.Length != 0 || check.Fragment.Length != 0
                    || !(check.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse(check.Host.Trim('[', ']'), out ip) && IPAddress.IsLoopback(ip)))
                    throw new IOException("نشانی سرویس «" + name + "» («" + to + "») معتبر نیست.");
                // A repeated name takes the later row's address without error. Names compare
                // case-insensitively.
                hosts[name] = to;
            }
            return hosts;
        }

        /// <summary>
        /// Returns a copy, so the caller's edits reach current only through Save.
        /// </summary>
        internal static MilelixNetworkOptions Snapshot()
        {
            return current.Copy();
        }

        internal static string ExpectedDnsAddress
        {
            get { return current.ExpectedDnsAddress; }
        }

        /// <summary>
        /// Each read returns a fresh clone, so callers cannot change the stored array.
        /// </summary>
        internal static string[] Resolvers
        {
            get { return (string[])current.Resolvers.Clone(); }
        }

        internal static MilelixNetworkOptions Defaults()
        {
            return new MilelixNetworkOptions
            {
                Endpoints = DiagnosticEngine.CreateDefaultEndpoints(),
                ExpectedDnsAddress = DefaultExpectedDns,
                Resolvers = new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9", "4.2.2.4" }
            };
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the password, with null treated as empty, and compares every
        /// byte pair. The differences are OR-ed into diff instead of returning at the first
        /// mismatch, and the length XOR makes digests of different lengths fail.
        /// </summary>
        internal static bool PasswordMatches(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] left = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                byte[] right = Convert.FromBase64String(PasswordHash);
                int diff = left.Length ^ right.Length;
                for (int i = 0; i < left.Length && i < right.Length; i++)
                    diff |= left[i] ^ right[i];
                return diff == 0;
            }
        }

        internal static string NormalizeIp(string value)
        {
            string raw = NormalizeDigits((value ?? "").Trim());
            byte b;
            string[] p = raw.Split('.');
            IPAddress ip;
            if (p.Length != 4 || p.Any(x => x.Length == 0 || x.Any(c => c < '0' || c > '9') ||
                !byte.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out b)) ||
                !IPAddress.TryParse(string.Join(".", p.Select(x => int.Parse(x, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture))), out ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new IOException("آی‌پی باید چهار بخش عددی معتبر داشته باشد؛ مانند 203.0.113.107.");
            }
            byte[] bytes = ip.GetAddressBytes();
            if (bytes[0] == 0 || bytes[0] >= 224 || raw == "255.255.255.255")
                throw new IOException("آی‌پی باید مقصد قابل اتصال باشد؛ نشانی نامشخص، چندپخشی یا پخش همگانی قابل استفاده نیست.");
            return ip.ToString();
        }

        /// <summary>
        /// Maps Persian ۰–۹ and Arabic-Indic ٠–٩ to 0–9 by their offset from the zero of each
        /// range, keeping every other character; "۱۹۲" becomes "192". The value must not be null,
        /// so callers pass an empty string in its place.
        /// </summary>
        internal static string NormalizeDigits(string value)
        {
            return new string(value.Select(c => c >= '۰' && c <= '۹' ? (char)('0' + c - '۰') :
                c >= '٠' && c <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
        }

        /// <summary>
        /// NumberStyles.None rejects signs, inner spaces and separators after the outer trim. So
        /// "+80" and "8 0" throw, and only 1 through 65535 pass.
        /// </summary>
        internal static int ParsePort(string text)
        {
            int p;
            if (!int.TryParse(NormalizeDigits((text ?? "").Trim()), NumberStyles.None, CultureInfo.InvariantCulture, out p) ||
                p < 1 || p > 65535)
            {
                throw new IOException("پورت باید عددی بین ۱ و ۶۵۵۳۵ باشد.");
            }
            return p;
        }

        /// <summary>
        /// Returns a new normalized value instead of changing the input. The endpoint count must
        /// equal the default count, and exactly four resolvers are required. ExpectedDnsAddress is
        /// normalized before the resolvers, so its error is the one raised when both are bad.
        /// </summary>
        internal static MilelixNetworkOptions Validate(MilelixNetworkOptions value)
        {
            if (value == null || value.Endpoints == null || value.Resolvers == null)
                throw new IOException("تنظیمات شبکه ناقص است.");
            List<ServerEndpoint> defaults = DiagnosticEngine.CreateDefaultEndpoints();
            if (value.Endpoints.Count != defaults.Count || value.Resolvers.Length != 4)
                throw new IOException("تعداد مقصدها یا DNSها معتبر نیست.");
            MilelixNetworkOptions normalized = new MilelixNetworkOptions
            {
                ExpectedDnsAddress = NormalizeIp(value.ExpectedDnsAddress),
                Resolvers = value.Resolvers.Select(NormalizeIp).ToArray()
            };
            if (normalized.Resolvers.Distinct().Count() != 4)
                throw new IOException("نشانی چهار DNS نباید تکراری باشد.");
            for (int i = 0; i < value.Endpoints.Count; i++)
            {
                ServerEndpoint e = value.Endpoints[i];
                // Row i must keep the protocol and server kind of default row i. Only address and
                // port may differ, and kind and protocol are always copied from the defaults.
                if (e == null || e.Protocol != defaults[i].Protocol || e.ServerKind != defaults[i].ServerKind)
                    throw new IOException("نوع مقصد و پروتکل باید مطابق ردیف اصلی باشد.");
                normalized.Endpoints.Add(new ServerEndpoint
                {
                    ServerKind = defaults[i].ServerKind,
                    Protocol = defaults[i].Protocol,
                    Address = NormalizeIp(e.Address),
                    Port = ParsePort(e.Port.ToString(CultureInfo.InvariantCulture))
                });
            }
            // The key is protocol, address and port, so the same address and port may appear once
            // per protocol.
            if (normalized.Endpoints.Select(e => e.Protocol + "|" + e.Address + "|" + e.Port).Distinct().Count() != normalized.Endpoints.Count)
                throw new IOException("مقصد تکراری وجود دارد؛ ترکیب آی‌پی، پورت و پروتکل باید یکتا باشد.");
            return normalized;
        }


        /// <summary>
        /// Validates first, so only normalized values are written. Kind and protocol are not
        /// stored; Deserialize recovers them from the defaults by row index.
        /// </summary>
        internal static string Serialize(MilelixNetworkOptions value)
        {
            value = Validate(value);
            XmlDocument document = new XmlDocument { XmlResolver = null };
            XmlElement root = document.CreateElement("MilelixNetworkSettings");
            root.SetAttribute("version", "1");
            root.SetAttribute("expectedDns", value.ExpectedDnsAddress);
            document.AppendChild(root);
            foreach (string resolver in value.Resolvers)
            {
                XmlElement e = document.CreateElement("Resolver");
                e.SetAttribute("address", resolver);
                root.AppendChild(e);
            }
            for (int i = 0; i < value.Endpoints.Count; i++)
            {
                XmlElement e = document.CreateElement("Endpoint");
                e.SetAttribute("index", i.ToString(CultureInfo.InvariantCulture));
                e.SetAttribute("address", value.Endpoints[i].Address);
                e.SetAttribute("port", value.Endpoints[i].Port.ToString(CultureInfo.InvariantCulture));
                root.AppendChild(e);
            }
            return document.OuterXml;
        }

        /// <summary>
        /// Starts from Defaults, so each row's kind and protocol come from the default list. The
        /// resolver count is left for Validate to check.
        /// </summary>
        internal static MilelixNetworkOptions Deserialize(string xml)
        {
            // A null string or one over 65536 characters is refused before any parsing.
            if (xml == null || xml.Length > 65536)
                throw new IOException("حجم تنظیمات شبکه معتبر نیست.");
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 65536 }))
            {
                document.Load(reader);
            }
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "MilelixNetworkSettings" || root.GetAttribute("version") != "1")
                throw new IOException("قالب تنظیمات شبکه پشتیبانی نمی‌شود.");
            MilelixNetworkOptions v = Defaults();
            v.ExpectedDnsAddress = root.GetAttribute("expectedDns");
            v.Resolvers = root.SelectNodes("Resolver").Cast<XmlElement>().Select(e => e.GetAttribute("address")).ToArray();
            XmlElement[] nodes = root.SelectNodes("Endpoint").Cast<XmlElement>().ToArray();
            if (nodes.Length != v.Endpoints.Count)
                throw new IOException("تعداد ردیف‌های مقصد ناقص است.");
            for (int i = 0; i < nodes.Length; i++)
            {
                // Rows must appear as 0, 1, 2 and so on; an index out of sequence throws even if
                // every row is present.
                if (nodes[i].GetAttribute("index") != i.ToString(CultureInfo.InvariantCulture))
                    throw new IOException("ترتیب ردیف مقصدها معتبر نیست.");
                v.Endpoints[i].Address = nodes[i].GetAttribute("address");
                // A missing or non-numeric port throws here, before Validate runs.
                v.Endpoints[i].Port = ParsePort(nodes[i].GetAttribute("port"));
            }
            return Validate(v);
        }

        /// <summary>
        /// State is reset first, so after a failure the defaults are active and no mapping from an
        /// earlier load remains.
        /// </summary>
        internal static void Load()
        {
            current = Defaults();
            Hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            LoadWarning = null;
            try
            {
                // If this check throws, the outer catch runs and neither file is read, leaving the
                // hosts mapping empty.
                MilelixDataFiles.RequirePlainPath(SettingsPath);
                // A bad service-hosts.xml leaves only the mapping empty; the network settings still load.
                try { if (File.Exists(HostsPath)) Hosts = ParseHosts(File.ReadAllText(HostsPath)); }
                catch (Exception ex) { LoadWarning = "فایل نشانی سرویس‌ها خوانده نشد؛ نشانی‌های خود برنامه به کار می‌روند." + Environment.NewLine + ex.GetBaseException().Message; }
                // A missing settings file is not an error: defaults stay, and any hosts warning is
                // kept.
                if (!File.Exists(SettingsPath)) return;
                // A file over 65536 bytes is refused by size before being read.
                if (new FileInfo(SettingsPath).Length > 65536) throw new IOException("فایل تنظیمات بیش از حد بزرگ است.");
                current = Deserialize(File.ReadAllText(SettingsPath));
            }

            catch (Exception ex)
            {
                // The warning names the button number for the network targets, followed by the
                // innermost exception message.
                LoadWarning = "تنظیمات ذخیره‌شده شبکه خوانده نشد؛ پیش‌فرض‌ها فعال‌اند. از دکمه "
                    + MilelixButtonNumbers.Number(MilelixButtonId.NetworkTargets) + " تنظیمات را بررسی کنید." + Environment.NewLine
                    + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// SaveTo checks the password and writes the file before current changes. A wrong password
        /// or a failed write leaves current as it was, and Validate then stores the normalized
        /// form.
        /// </summary>
        internal static void Save(MilelixNetworkOptions value, string password)
        {
            SaveTo(SettingsPath, value, password);
            current = Validate(value);
            LoadWarning = null;
        }

        /// <summary>
        /// The password is checked first, then the value is serialized, which validates it. Bad
        /// input therefore throws before any file or directory is touched.
        /// </summary>
        internal static void SaveTo(string path, MilelixNetworkOptions value, string password)
        {
            if (!PasswordMatches(password)) throw new UnauthorizedAccessException("رمز تنظیمات نادرست است.");
            string xml = Serialize(value);
            MilelixDataFiles.RequirePlainPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name in the same directory lets the whole content be written and
            // flushed before it takes the target's place.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(xml);
                    s.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes the operating system's buffers to disk.
                    s.Flush(true);
                }
                // File.Replace needs an existing destination, so a first save uses File.Move. The
                // finally deletes the temporary file if replacing or moving failed.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Checks the entry with PasswordMatches itself and closes with OK only on a match. On a
    /// mismatch it shows an error, selects the text and refocuses the box for another try. Password
    /// exposes the entered text.
    /// </summary>
    internal sealed class MilelixNetworkPasswordDialog : Form
    {
        private readonly TextBox password;
        internal string Password { get { return password.Text; } }

        internal MilelixNetworkPasswordDialog()
        {
            Text = "رمز تنظیمات شبکه";
            Font = MilelixTheme.UiFont(9.5F, FontStyle.Regular);
            BackColor = MilelixDialogs.Background; ForeColor = MilelixDialogs.Ink;
            AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 240);
            ShowInTaskbar = false; RightToLeft = RightToLeft.Yes; RightToLeftLayout = false;
            MinimizeBox = MaximizeBox = false;

            TableLayoutPanel body = MilelixDialogs.Table(1);
            body.Padding = new Padding(24);
            // The four rows hold the prompt, password box, error label and buttons; the button
            // row's height is later replaced by the layout callback.
            body.RowCount = 4;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Clear();
            foreach (int height in new[] { 54, 40, 44, 54 })
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

            body.Controls.Add(new Label
            {
                Text = "برای تغییر آی‌پی‌ها و پورت‌ها، رمز تنظیمات را وارد کنید:",
                Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = true
            }, 0, 0);

            // MaxLength caps the entry at 128 characters, and RightToLeft.No keeps the password
            // left to right inside the right-to-left form.
            password = new TextBox
            {
                Dock = DockStyle.Fill, UseSystemPasswordChar = true,
                RightToLeft = RightToLeft.No, MaxLength = 128
            };
            body.Controls.Add(password, 0, 1);
            Label error = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.Firebrick,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = true
            };
            body.Controls.Add(error, 0, 2);

            TableLayoutPanel actions = MilelixDialogs.Table(1);
            Button accept = MilelixDialogs.Button("ورود به تنظیمات", true);
            Button cancel = MilelixDialogs.Button("انصراف", false);
            accept.Click += delegate
            {
                if (MilelixNetworkSettings.PasswordMatches(Password))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    error.Text = "رمز نادرست است.";
                    password.SelectAll();
                    password.Focus();
                }
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            AcceptButton = accept; CancelButton = cancel;
            body.Controls.Add(actions, 0, 3);
            Controls.Add(body);
            // The scale is the left padding over 24, at least 1. The callback sets the button
            // row's height from Wrap and returns the sum of all row heights plus vertical padding,
            // rounded up; at scale 1 that is 54 + 40 + 44 + the wrapped height + 48.
            new MilelixDialogFrame(this, body, () => Math.Max(1F, body.Padding.Left / 24F), (width, scale) =>
            {
                body.RowStyles[3].Height = MilelixDialogFrame.Wrap(actions, new[] { accept, cancel },
                    new[] { accept, cancel }, width - body.Padding.Horizontal, scale);
                return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(r => r.Height) + body.Padding.Vertical);
            });
            // Focus goes to the password box once the form has been shown.
            Shown += delegate { password.Focus(); };
        }
    }
}
