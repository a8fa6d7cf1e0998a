/*
 * Sends GET, JSON POST and multipart file uploads to the aggregator. Each public method builds a
 * request body and hands it to Send, which tries the configured base URLs in order. The first
 * server that answers at all, with success or with an HTTP error status, ends the loop, while
 * connection-level failures move on to the next URL. Every failure is reported through the
 * request's error sink, and only a successful status sets Ok.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Aggregator.Agent.Core.Services
{
    public class BasicAggregatorService
    {
        private readonly BasicAggregatorConfig config;

        public BasicAggregatorService(BasicAggregatorConfig config)
        {
            this.config = config;
        }

        public AggregatorResponse Get(AggregatorRequest request)
        {
            return Send(request, "GET", null, null);
        }

        public AggregatorResponse Post(AggregatorRequest request, string json)
        {
            return Send(request, "POST", "application/json", Encoding.UTF8.GetBytes(json));
        }

        public AggregatorResponse UploadFile(AggregatorRequest request, string path)
        {
            // The "N" format gives 32 hex digits without dashes, a marker unlikely to occur inside
            // the file bytes.
            string boundary = Guid.NewGuid().ToString("N");
            byte[] body;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // The body is the part header, then the raw file bytes, then the closing
                    // boundary, which ends in "--".
                    byte[] head = Encoding.UTF8.GetBytes(string.Format(
                        "--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                        boundary, Path.GetFileName(path)));
                    byte[] file = File.ReadAllBytes(path);
                    byte[] tail = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}--\r\n", boundary));
                    stream.Write(head, 0, head.Length);
                    stream.Write(file, 0, file.Length);
                    stream.Write(tail, 0, tail.Length);
                    body = stream.ToArray();
                }
            }
            catch (Exception e)
            {
                // A file that cannot be read stops the upload before any server is contacted; the
                // returned response has Ok false and no content.
                request.Errors.Send("Unable to read {0} for upload: {1}", path, e.Message);
                return new AggregatorResponse();
            }
            return Send(request, "POST", "multipart/form-data; boundary=" + boundary, body);
        }

        private AggregatorResponse Send(AggregatorRequest request, string method, string contentType, byte[] body)
        {
            // The list order is the failover order; an empty list falls through to the default
            // response.
            foreach (string baseUrl in config.AggregatorUrls)
            {
                // Trailing slashes are trimmed so exactly one slash joins the base URL and the
                // endpoint.
                string url = baseUrl.TrimEnd('/') + "/" + request.Endpoint;
                try
                {
                    HttpWebRequest web = (HttpWebRequest)WebRequest.Create(GetSecureUri(new Uri(url)));
                    web.Method = method;
                    web.Timeout = request.Timeout;
                    if (null != request.ServerKey) { web.Headers["X-Server-Key"] = request.ServerKey; }
                    if (!config.ValidateCerts) { web.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true; }
                    // Only GET passes a null body, so it sends no content type or length.
                    if (null != body)
                    {
                        web.ContentType = contentType;
                        web.ContentLength = body.Length;
                        using (Stream stream = web.GetRequestStream()) { stream.Write(body, 0, body.Length); }
                    }
                    using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                    {
                        return new AggregatorResponse { Ok = true, Content = ReadContent(response) };
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    using (HttpWebResponse response = (HttpWebResponse)e.Response)
                    {
                        string content = ReadContent(response);
                        request.Errors.Send("{0} {1} answered {2}: {3}", method, url, (int)response.StatusCode, content);
                        return new AggregatorResponse { Content = content };
                    }
                }
                catch (Exception e)
                {
                    // Failures without an HTTP response, such as name resolution, refused
                    // connections or timeouts, are logged, and the loop goes on to the next URL.
                    request.Errors.Send("{0} {1} failed: {2}", method, url, e.Message);
                }
            }
            // Reached only when the list is empty or every URL failed without an HTTP response.
            return new AggregatorResponse();
        }

        /// <summary>
        /// Only http URIs whose host is listed in SecureHosts, compared case-insensitively, are
        /// switched to https. A default port becomes -1 so the https default is used, and an
        /// explicit port such as 8080 is kept.
        /// </summary>
        private Uri GetSecureUri(Uri uri)
        {
            if (uri.Scheme != Uri.UriSchemeHttp || config.SecureHosts == null
                || !config.SecureHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            {
                return uri;
            }
            return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri;
        }

        private static string ReadContent(HttpWebResponse response)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
