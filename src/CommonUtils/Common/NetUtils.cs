/*
 * Synchronous HTTP helpers that each return the response body as text: a UTF-8 GET, a UTF-8 JSON
 * POST, and a multipart/form-data POST of string fields plus one file. Each call creates and
 * disposes its own client, so no connection or header state carries over between calls.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;

namespace CommonUtils.Common
{
    public static class NetUtils
    {
        public static string GetHttpResponse(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(url);
        }

        /// <summary>
        /// POST JSON数据
        /// </summary>
        public static string HttpRequest(string url, string json)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // UploadString uses POST by default, and this header marks the body as JSON.
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, json);
            }
        }

        /// <summary>
        /// 以multipart/form-data上传表单字段和文件，file含fileName、fileByte、file(表单字段名)
        /// </summary>
        public static string PostMultipartFormDataAsync(string url, NameValueCollection headers, NameValueCollection fields, dynamic file)
        {
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                // headers may be null and are then skipped; fields is enumerated with no null
                // check, so it must not be null.
                if (headers != null)
                    foreach (string k in headers)
                        client.DefaultRequestHeaders.Add(k, headers[k]);
                foreach (string k in fields)
                    content.Add(new StringContent(fields[k] ?? ""), k);
                // file is bound at run time, so it must expose fileByte as a byte array, file as
                // the form field name and fileName; if a member is missing, the call fails when
                // this line runs.
                content.Add(new ByteArrayContent((byte[])file.fileByte), (string)file.file, (string)file.fileName);
                // The call blocks on both tasks, and the body is read whatever the status code is.
                return client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
