// Stand-in for the minidump auth-and-upload service of 009_MiniDumpUploader (a server that can't be had).
// Usage: DumpUploadServer <port> <storeFolder> <hmacKey> <saltA> <saltB>
// Listens on http://127.0.0.1:<port>/. POST /auth takes {"sa": id, "sb": signature}, checks the signature the
// way the uploader makes it (HMAC-SHA256 over the salted id) and answers {success, url, fields} with its own
// /upload URL and a fresh key. POST /upload (multipart) stores the "file" part as <storeFolder>/<key> when the
// "key" field is one it handed out and not used yet; anything else is refused with 403.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DumpUploadServer
{
    internal static class Program
    {
        private static string m_store;
        private static string m_hmacKey;
        private static string m_saltA;
        private static string m_saltB;
        private static string m_uploadUrl;
        private static readonly ConcurrentDictionary<string, bool> m_keys = new ConcurrentDictionary<string, bool>();

        private static int Main(string[] _args)
        {
            if (_args.Length < 5)
            {
                Console.WriteLine("Usage: DumpUploadServer <port> <storeFolder> <hmacKey> <saltA> <saltB>");
                return 2;
            }
            int port = int.Parse(_args[0]);
            m_store = Directory.CreateDirectory(_args[1]).FullName;
            m_hmacKey = _args[2];
            m_saltA = _args[3];
            m_saltB = _args[4];
            m_uploadUrl = "http://127.0.0.1:" + port + "/upload";

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("DumpUploadServer listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Request failed: " + e.Message);
                    Reply(context, 400, "{\"success\":false}");
                }
            }
        }

        private static void Handle(HttpListenerContext _context)
        {
            HttpListenerRequest request = _context.Request;
            byte[] body;
            using (var mem = new MemoryStream())
            {
                request.InputStream.CopyTo(mem);
                body = mem.ToArray();
            }
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/auth")
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    string id = doc.RootElement.GetProperty("sa").GetString();
                    string signature = doc.RootElement.GetProperty("sb").GetString();
                    if (id.Length < 3 || signature != Sign(id))
                    {
                        Console.WriteLine("Auth refused for " + id);
                        Reply(_context, 403, "{\"success\":false}");
                        return;
                    }
                }
                string key = Guid.NewGuid().ToString("N");
                m_keys[key] = true;
                Console.WriteLine("Auth granted, key " + key);
                Reply(_context, 200, JsonSerializer.Serialize(new Dictionary<string, object> {
                    { "success", true }, { "url", m_uploadUrl }, { "fields", new Dictionary<string, string> { { "key", key } } } }));
            }
            else if (request.HttpMethod == "POST" && path == "/upload")
            {
                Dictionary<string, byte[]> parts = ReadMultipart(request.ContentType, body);
                string key = parts.ContainsKey("key") ? Encoding.UTF8.GetString(parts["key"]) : string.Empty;
                if (!parts.ContainsKey("file") || !m_keys.TryRemove(key, out _))
                {
                    Console.WriteLine("Upload refused for key '" + key + "'");
                    Reply(_context, 403, "refused");
                    return;
                }
                File.WriteAllBytes(Path.Combine(m_store, key), parts["file"]);
                Console.WriteLine("Stored " + parts["file"].Length + " bytes as " + key);
                Reply(_context, 204, string.Empty);
            }
            else
            {
                Reply(_context, 404, "not found");
            }
        }

        // Same scheme as the uploader: id split in thirds around salt A, salt B appended, HMAC-SHA256 with the
        // key, 8 Base64 characters from index 3.
        private static string Sign(string _id)
        {
            float split = _id.Length / 3.0f;
            int head = (int)Math.Floor(split);
            int tail = (int)Math.Ceiling(split);
            string data = _id.Substring(0, head) + m_saltA + _id.Substring(tail) + m_saltB;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(m_hmacKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).Substring(3, 8);
            }
        }

        // Splits a multipart/form-data body into its parts by name.
        private static Dictionary<string, byte[]> ReadMultipart(string _contentType, byte[] _body)
        {
            var parts = new Dictionary<string, byte[]>();
            int b = _contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            string delimiter = "--" + _contentType.Substring(b + 9).Trim('"');
            string text = Encoding.Latin1.GetString(_body);
            int pos = text.IndexOf(delimiter, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                int next = text.IndexOf("\r\n" + delimiter, start, StringComparison.Ordinal);
                if (next < 0 || text.Substring(start, 2) == "--")
                {
                    break;
                }
                int headerEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                string headers = text.Substring(start, headerEnd - start);
                int n = headers.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
                string name = headers.Substring(n + 5).Split(';', '\r')[0].Trim().Trim('"');
                int dataStart = headerEnd + 4;
                parts[name] = _body.AsSpan(dataStart, next - dataStart).ToArray();
                pos = next + 2;
            }
            return parts;
        }

        private static void Reply(HttpListenerContext _context, int _status, string _body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_body);
            _context.Response.StatusCode = _status;
            _context.Response.ContentType = "application/json";
            _context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            _context.Response.Close();
        }
    }
}
