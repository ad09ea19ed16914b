/*
 * Sends form fields and files to a URL as one multipart/form-data POST and returns the answer's
 * status and headers. BuildBody first assembles the whole body in memory, reading each file
 * completely, so the length is known before any byte is sent. Upload then writes the body in 64 KB
 * chunks and raises UploadProgressChanged after each chunk. An HTTP error status is returned like
 * a success; other failures, such as network errors or unreadable files, propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Jalvivik.Common
{
    /// <summary>
    /// Answer of an upload: the HTTP status and the response headers.
    /// </summary>
    public class UploadResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public WebHeaderCollection WebHeaders { get; set; }
    }

    /// <summary>
    /// Posts a multipart/form-data request (form fields and files) and reports the share of the
    /// body sent, in percent.
    /// </summary>
    public class Uploader
    {
        private readonly IWebProxy _proxy;

        /// <summary>
        /// Raised on the thread that calls Upload, with the integer percent written so far,
        /// reaching 100 after the last chunk.
        /// </summary>
        public event EventHandler<int> UploadProgressChanged;

        /// <summary>
        /// A null proxy uses the system's default proxy.
        /// </summary>
        public Uploader(IWebProxy proxy)
        {
            _proxy = proxy;
        }

        public UploadResponse Upload(string url, NameValueCollection headers, NameValueCollection form, Dictionary<string, FileInfo> files)
        {
            // The "N" format gives 32 hex digits with no hyphens, which makes it unlikely that the
            // boundary appears inside a file's bytes.
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            byte[] body = BuildBody(boundary, form, files);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = body.Length;
            // With buffering off, the bytes go out as they are written, so ContentLength must be
            // set before the stream is opened, and progress follows the network.
            request.AllowWriteStreamBuffering = false;
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            if (headers != null)
            {
                request.Headers.Add(headers);
            }

            using (Stream stream = request.GetRequestStream())
            {
                const int chunk = 64 * 1024;
                for (int offset = 0; offset < body.Length; offset += chunk)
                {
                    // A 150,000-byte body goes out as 65,536, 65,536 and 18,928 bytes, reporting
                    // 43, 87 and 100.
                    int count = Math.Min(chunk, body.Length - offset);
                    stream.Write(body, offset, count);
                    // 100L keeps the product in long, so bodies above about 21 MB do not overflow
                    // int.
                    UploadProgressChanged?.Invoke(this, (int)((offset + count) * 100L / body.Length));
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // An error status is an answer too; the caller reads its status and headers.
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            {
                // The status and headers are read here, before the using block disposes the
                // response.
                return new UploadResponse() { HttpStatusCode = response.StatusCode, WebHeaders = response.Headers };
            }
        }

        /// <summary>
        /// Each part is a boundary line, a Content-Disposition line, an optional Content-Type line,
        /// a blank line, the content and a CRLF. Form fields come first, then files, in collection
        /// order. A final boundary ending in "--" closes the body.
        /// </summary>
        private static byte[] BuildBody(string boundary, NameValueCollection form, Dictionary<string, FileInfo> files)
        {
            using (var body = new MemoryStream())
            {
                Action<string> write = text =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    body.Write(bytes, 0, bytes.Length);
                };

                if (form != null)
                {
                    foreach (string key in form.AllKeys)
                    {
                        write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + form[key] + "\r\n");
                    }
                }
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Key + "\"; filename=\"" + file.Value.Name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                        // A missing or unreadable file throws here, before any request has been
                        // created.
                        byte[] content = File.ReadAllBytes(file.Value.FullName);
                        body.Write(content, 0, content.Length);
                        write("\r\n");
                    }
                }
                write("--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }
    }
}
