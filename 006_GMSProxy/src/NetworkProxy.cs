/*
 * Supplies .NET networking with an IWebProxy whose proxy address, credentials and bypass hosts
 * come from a JSON settings file, falling back to the system proxy. The constructor records the
 * instance in a static field under a lock, asks the system proxy settings which proxy a fixed test
 * address would use, then loads the file. Loading turns empty values into null, decrypts the
 * password and splits the bypass list, then writes the file back in a fixed layout. GetProxy,
 * IsBypassed and Credentials only read the fields the loader fills.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;

namespace GMSProxy
{
    public class NetworkProxy : IWebProxy
    {
        /// <summary>
        /// Both Decrypt in LoadProxySettings and Encrypt in SaveProxySettings use this salt, so a
        /// stored password only round-trips while it stays the same.
        /// </summary>
        private const string salt = "<encryption-salt>";
        private const string proxy_filename = "proxy_settings.json";

        /// <summary>
        /// Holds the most recently constructed instance; ms_lock makes constructors run one at a
        /// time.
        /// </summary>
        public static NetworkProxy ProxyClass = null;
        private static object ms_lock = new object();


        public string domain = null;
        /// <summary>
        /// Each entry is compared for exact equality with Uri.Host in IsBypassed, with no trimming
        /// or case folding.
        /// </summary>
        public string[] bypass = null;

        private Uri proxy = null;
        private string m_ProxyText = null;
        /// <summary>
        /// The setter keeps the parsed proxy Uri in step with the text; a string Uri cannot parse
        /// clears both, so reading proxy_text afterwards gives null.
        /// </summary>
        public string proxy_text
        {
            get
            {
                return m_ProxyText;
            }
            set
            {
                m_ProxyText = value;
                if (m_ProxyText != null)
                {
                    try
                    {
                        proxy = new Uri(m_ProxyText);
                    }
                    catch (Exception)
                    {
                        m_ProxyText = null;
                        proxy = null;
                    }
                }
                else
                {
                    proxy = null;
                }
            }
        }

        /// <summary>
        /// LoadProxySettings replaces these with null when the file lacks them or holds empty
        /// strings.
        /// </summary>
        public string username = "";
        public string password = "";

        public Uri DefaultProxy = null;
       
        public NetworkProxy()
        {
            lock(ms_lock)
            {
                ProxyClass = this;

                // The system proxy returns the destination itself when it would connect directly,
                // so a result containing the test host means there is no default proxy.
                IWebProxy p = WebRequest.GetSystemWebProxy();
                Uri test = new Uri("http://www.vendor.example");
                DefaultProxy = p.GetProxy(test);
                if (DefaultProxy != null)
                {
                    if (DefaultProxy.AbsoluteUri.Contains("www.vendor.example"))
                    {
                        DefaultProxy = null;
                    }
                    else
                    {
                        Log.WriteLine(eLog.ENTRYPOINT, "Default proxy found : {0} ", DefaultProxy.AbsoluteUri.ToString());
                    }
                }

                // Runs after DefaultProxy is known because the loader falls back to it.
                LoadProxySettings();
            }
        }

        /// <summary>
        /// Builds a new credential on every read and ignores assignments. With no domain, a null
        /// username gives an empty credential and otherwise a username and password pair; with a
        /// domain, a three-part credential.
        /// </summary>
        ICredentials IWebProxy.Credentials 
        { 
            get
            {
                if (domain == null)
                {
                    if (username == null)
                        return new NetworkCredential();
                    else
                        return new NetworkCredential(username,password);
                }
                else
                    return new NetworkCredential(username, password, domain);
            }
            set { }
        }
        /// <summary>
        /// The destination is ignored: every request goes to the configured proxy, else the system
        /// default, else null.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            if (proxy != null)
                return proxy;

            if (DefaultProxy != null)
                return DefaultProxy;

            return null;
        }

        public bool IsBypassed(Uri host)
        {
            if (proxy == null && DefaultProxy == null)
                return true;
            
            if (bypass != null)
            {
                foreach (string b in bypass)
                {
                    if (host.Host == b)
                        return true;
                }
            }     
            return false;
        }

        /// <summary>
        /// Attempt to load proxy settings from disk.
        /// </summary>
        public void LoadProxySettings()
        {
            Log.WriteLine(eLog.ENTRYPOINT, "Loading proxy settings");
            bool load_failed = false;

            try
            {
                // A missing file returns at once, skipping the fallback assignment, the log lines
                // and the save; GetProxy still falls back to DefaultProxy.
                string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(MacroPath.Combine("${system_directory}", proxy_filename)));
                if (!File.Exists(path))
                    return;

                Dictionary<string, object> data = JsonHelper.DeserializeObject(File.ReadAllText(path));

                object proxy_string = null;
                object user_string = null;
                object pw_string = null;
                object domain_string = null;
                object bypass_string = null;

                // Missing keys leave the variable null, and the "as string" casts below also turn
                // non-string values into null.
                data.TryGetValue("proxy", out proxy_string);
                data.TryGetValue("username", out user_string);
                data.TryGetValue("password", out pw_string);
                data.TryGetValue("domain", out domain_string);
                data.TryGetValue("bypass", out bypass_string);

                proxy_text = proxy_string as string;
                username = user_string as string;
                password = pw_string as string;
                domain = domain_string as string;
                string b = bypass_string as string;

                // Empty strings become null so every later check need only test for null.
                if (proxy_text == "")
                    proxy_text = null;
                if (username == "")
                    username = null;
                if (password == "")
                    password = null;
                if (domain == "")
                    domain = null;
                if (b == "")
                    b = null;


                // Decryption happens only after blanks are removed, so an empty password is never
                // decrypted; a decryption exception lands in the catch and clears every setting.
                if (password != null)
                {
                    password = EncryptionUtil.Decrypt(password, eEncryptionApproach.WindowsSafeString, salt);
                }

                if (b != null)
                {
                    // Splits on commas without trimming, so "a, b" yields "a" and " b".
                    bypass = b.Split(',');
                }
            }
            catch (Exception e)
            {
                // Any failure resets every setting and sets load_failed so the file on disk is not
                // overwritten.
                proxy_text = null;
                proxy = null;
                username = null;
                password = null;
                domain = null;
                bypass = null;
                load_failed = true;

                Log.WriteLine(eLog.ERROR, "Proxy settings error: "+e.Message.ToString());
                if (e.InnerException != null)
                    Log.WriteLine(eLog.ERROR, e.InnerException.ToString());
            }

            // Copies the system proxy in so GetProxy and IsBypassed see one effective proxy.
            if (proxy == null)
                proxy = DefaultProxy;

            if (proxy == null)
                Log.WriteLine(eLog.ENTRYPOINT, "Proxy set: NONE");
            else
                Log.WriteLine(eLog.ENTRYPOINT, "Proxy set: {0}", proxy.ToString());

            // Saving right after a successful load rewrites the file in normalised form. Empty values become
            // "", the password is re-encrypted, and the bypass list is rejoined with commas.
            if (!load_failed)
                SaveProxySettings();
        }

        /// <summary>
        /// Save the proxy settings to disk.
        /// </summary>
        public void SaveProxySettings()
        {
            // Builds the JSON by hand in a fixed key order; each null or empty field is written as
            // an empty string, which the loader reads back as null.
            StringBuilder sb = new StringBuilder(2048);

            sb.Append("{" + Environment.NewLine+"\t");
            sb.Append("\"proxy\" : \"");
            if (proxy_text != null && proxy_text != "")
            {
                sb.Append(JsonEscape(proxy_text)); 
            }
            sb.Append("\"," + Environment.NewLine + "\t");
            sb.Append("\"username\" : \"");
            if (username != null && username != "")
            {
                sb.Append(JsonEscape(username));
            }
            sb.Append("\"," + Environment.NewLine + "\t");
            sb.Append("\"password\" : \"");
            if (password != null && password != "")
            {
                // The password is stored encrypted with the shared salt and is appended without
                // JsonEscape.
                string encrypted = EncryptionUtil.Encrypt(password, eEncryptionApproach.WindowsSafeString, salt);
                sb.Append(encrypted);
            }
            sb.Append("\"," + Environment.NewLine + "\t");
            sb.Append("\"domain\" : \"");
            if (domain != null && domain != "")
            {
                sb.Append(JsonEscape(domain));
            }
            sb.Append("\"," + Environment.NewLine + "\t");
            sb.Append("\"bypass\" : \"");
            if (bypass != null)
            {
                // Joins entries with commas, the inverse of the Split in LoadProxySettings;
                // {"a","b"} becomes "a,b".
                string bypass_list = "";
                bool first = true;
                foreach (string b in bypass)
                {                   
                    if (!first)
                        bypass_list += ",";
                    first = false;
                    
                    bypass_list += b;
                }
                sb.Append(JsonEscape(bypass_list));
            }
            sb.Append("\"" + Environment.NewLine + "}");

            // Uses the same path as LoadProxySettings and replaces the whole file; write errors
            // are not caught here and reach the caller.
            File.WriteAllText(FileSystem.PlatformSafePath(MacroExpansion.Expand(MacroPath.Combine("${system_directory}", proxy_filename))), sb.ToString());
        }

        private static string JsonEscape(string s)
        {
            StringBuilder r = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\\' || c == '"')
                    r.Append('\\').Append(c);
                else if (c < ' ')
                    r.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    r.Append(c);
            }
            return r.ToString();
        }

    }
    

}
