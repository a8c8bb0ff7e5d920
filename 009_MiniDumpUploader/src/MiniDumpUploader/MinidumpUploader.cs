/*
 * Uploads one queued crash dump per call to Process, in two HTTP steps. RequestUploadURL first
 * posts a random identifier and a truncated HMAC-SHA256 signature of a salted form of it to the
 * API endpoint, and gets back a target URL and form fields. Process then posts those fields and
 * the dump file as multipart form data to that URL. The shared MinidumpQueue supplies the next
 * file, and the entry is removed and LogUpload called only after an upload succeeds. Every failure
 * is logged and reported as a result with Success false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;

namespace MiniDumpUploader
{
    /// <summary>
    /// Outcome of one Process call; it starts as a failure with no file, which is what every early
    /// return hands back.
    /// </summary>
    public class MinidumpUploaderResult
    {
        public MinidumpUploaderResult()
        {
            Success = false;
            FileUploaded = string.Empty;
        }

        public bool Success { get; set; }
        public string FileUploaded { get; set; }
    }

    /// <summary>
    /// Filled by Json.NET from the auth endpoint's reply; fields holds the form entries that
    /// Process sends back with the upload.
    /// </summary>
    public class MinidumpUploaderUrlRequestResult
    {
        public MinidumpUploaderUrlRequestResult()
        {
            // Starts non-null so a default, unsuccessful result can still be read by FileName and
            // by the upload loop.
            fields = new Dictionary<string, string>();
        }

        public bool success { get; set; }
        public string url { get; set; }
        public Dictionary<string, string> fields { get; set; }

        /// <summary>
        /// Returns the "key" form field, or an empty string when the reply had none.
        /// </summary>
        public string FileName { get {
                if (!fields.ContainsKey("key"))
                {
                    return string.Empty;
                }
                
                return fields["key"];
            } }
    }

    public class MinidumpUploader
    {
        private const string SECURITY_SHA_KEY = "YOUR_HMAC_KEY";
        private const string SECURITY_SALT_A = "YOUR_SALT_A";
        private const string SECURITY_SALT_B = "YOUR_SALT_B";
        private const int SECURITY_SPLIT_POINT = 3;
        private const int SECURITY_FRAGMENT_LENGTH = 8;
        private const int SECURITY_FRAGMENT_START_IDX = 3;   

        public MinidumpUploader(MinidumpQueue _queue, string _apiUrl)
        {
            m_queue = _queue;
            m_apiUrl = _apiUrl;
        }

        public async Task<MinidumpUploaderResult> Process()
        {
            var result = new MinidumpUploaderResult();
            result.Success = false;

            // Remove stale files
            var minidumpFile = string.Empty;
            // Skips queue entries whose file is gone: each pass removes the current path and takes
            // the next one. It stops at the first path that exists on disk or when the queue
            // reports no files; on the first pass the path is still empty.
            while (!File.Exists(minidumpFile) && m_queue.HasFiles())
            {
                m_queue.Remove(minidumpFile);
                minidumpFile = m_queue.GetNext();
            }

            // If no more, exit. Nothing to do.
            if (string.IsNullOrEmpty(minidumpFile))
            {
                DebugHelper.Log("Minidump queue is empty - skipping upload.");
                return result;
            }

            DebugHelper.Log("Uploading minidump file: " + minidumpFile);

            // Query for the upload URL
            var urlRequestResult = await RequestUploadURL();
            var urlRequestResultVal = urlRequestResult as MinidumpUploaderUrlRequestResult;
            if (!urlRequestResultVal.success)
            {
                DebugHelper.Log("Failed to get minidump upload request URL.");
                return result;
            }

            // Upload to the presigned POST URL
            using (var httpClient = new HttpClient())
            {
                using (var formData = new MultipartFormDataContent())
                {
                    // Add fields provided in API response
                    foreach(var fieldKey in urlRequestResultVal.fields.Keys)
                    {
                        // Every field from the reply is added before the file part, so the file
                        // ends up last in the form.
                        formData.Add(new StringContent(urlRequestResultVal.fields[fieldKey]), fieldKey);
                    }
                    // The file is streamed in 1024-byte chunks rather than read whole, and it is
                    // labelled as zip whatever its extension.
                    var stream = new StreamReader(minidumpFile).BaseStream;
                    var fileContent = new StreamContent(stream, 1024);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    formData.Add(fileContent, "file");
                    
                    try
                    {
                        var response = await httpClient.PostAsync(urlRequestResultVal.url, formData);
                        // A non-2xx status throws here and lands in the catch, so the entry is not
                        // removed from the queue.
                        response.EnsureSuccessStatusCode();
                        var responseBody = await response.Content.ReadAsStringAsync();
                    }
                    catch(Exception e)
                    {
                        DebugHelper.Log("Minidump upload request failed. Exception: " + e);
                        return result;
                    }
                }
            }

            DebugHelper.Log("Minidump uploaded successfully! " + minidumpFile);
            result.Success = true;
            result.FileUploaded = minidumpFile;
            // Removal happens only after a confirmed upload, so failed files stay queued for later
            // runs; Program deletes the file itself afterwards.
            m_queue.Remove(minidumpFile);
            m_queue.LogUpload();
            return result;
        }

        private async Task<MinidumpUploaderUrlRequestResult> RequestUploadURL()
        {
            // This default has success false and empty fields. It is returned when the request
            // fails, when parsing fails, or when the reply reports failure.
            var res = new MinidumpUploaderUrlRequestResult();

            // Generate an identifier
            var strKey = Path.GetRandomFileName().Replace(".", "");
            // With 11 characters splitPoint is 3.67, so floor gives 3 and ceiling gives 4. strData
            // is then the first 3 characters, SALT_A, the last 7 characters and SALT_B, and the
            // character at index 3 is left out. When the length divides by 3, floor and ceiling
            // match and nothing is dropped.
            float splitPoint = strKey.Length / 3.0f;
            string strData = strKey.Substring(0, (int)Math.Floor(splitPoint)) + SECURITY_SALT_A +
                strKey.Substring((int)Math.Ceiling(splitPoint), strKey.Length - (int)Math.Ceiling(splitPoint))
                + SECURITY_SALT_B;
    
            // Hash the salted identifier with the key to generate the signature
            var keyBytes = Encoding.UTF8.GetBytes(SECURITY_SHA_KEY);
            var dataBytes = Encoding.UTF8.GetBytes(strData);
            var strhash = string.Empty;
            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                strhash = Convert.ToBase64String(hmac.ComputeHash(dataBytes));
            }
            // HMAC-SHA256 yields 32 bytes, which is 44 Base64 characters, so taking 8 characters
            // from index 3 stays in range; only this fragment is sent as the signature.
            var strSignature = strhash.Substring(SECURITY_SPLIT_POINT, SECURITY_FRAGMENT_LENGTH);

            // Build the request JSON
            var requestBuilder = new StringBuilder();
            requestBuilder.Append("{ \"sa\":\"");
            requestBuilder.Append(strKey);
            requestBuilder.Append("\", \"sb\":\"");
            requestBuilder.Append(strSignature);
            requestBuilder.Append("\" }");

            using (var httpClient = new HttpClient())
            {
                var httpContent = new StringContent(requestBuilder.ToString(), Encoding.UTF8, "application/json");
                var strResult = string.Empty;
                try
                { 
                    var response = await httpClient.PostAsync(m_apiUrl, httpContent);

                    // Parse response
                    strResult = await response.Content.ReadAsStringAsync();
                    // Parsing comes before the status check, so strResult is already filled when a
                    // failed status throws, and the log line below can show the body.
                    var requestResult = JsonConvert.DeserializeObject<MinidumpUploaderUrlRequestResult>(strResult);
                    response.EnsureSuccessStatusCode();
                    // A reply that parses but reports failure leaves res as the default failure.
                    if (requestResult.success)
                    {
                        res = requestResult;
                    }
                }
                catch(Exception e)
                {
                    DebugHelper.Log("Failed to decode response JSON from " + strResult + " - exception: " + e.ToString());
                }
            }

            return res;
        }

        private MinidumpQueue m_queue;
        private string m_apiUrl = string.Empty;
    }
}
