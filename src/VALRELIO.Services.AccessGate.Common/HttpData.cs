/*
 * Sends a string body to a URL with WebClient and returns the response text. A shortcut addresses
 * a given server's console handler page.
 */
using System.Net;
using System.Text;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// HTTP 请求
    /// </summary>
    public static class HttpData
    {
        /// <summary>
        /// 各服务器控制台的处理页
        /// </summary>
        public const string ConsoleHandlerPage = "ConsoleHandler.ashx";

        /// <summary>
        /// 向指定服务器的控制台处理页提交操作
        /// </summary>
        public static string GetConsoleHandlerHtml(string ip, int? port, string query)
        {
            return GetHtml(string.Format("http://{0}:{1}/{2}", ip, port, ConsoleHandlerPage), query, null, null);
        }

        /// <summary>
        /// 提交数据并返回响应文本
        /// </summary>
        public static string GetHtml(string url, string data, string contentType, Encoding encoding)
        {
            using (var client = new WebClient { Encoding = encoding ?? Encoding.UTF8 })
            {
                // When the arguments are null, the body is sent as UTF-8 form-urlencoded.
                client.Headers[HttpRequestHeader.ContentType] = contentType ?? "application/x-www-form-urlencoded";
                // UploadString sends a POST by default; a non-success status raises WebException
                // instead of returning text.
                return client.UploadString(url, data);
            }
        }
    }
}
