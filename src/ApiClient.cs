using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace App.Reporting
{
    /// <summary>
    /// Posts JSON requests to the cloud API at the https base in the settings and parses the JSON
    /// replies.
    /// </summary>
    public static class ApiClient
    {
        public static bool PostJson(string path, string token, object body, out Dictionary<string, object> response, out string error)
        {
            int statusCode;
            return PostJson(path, token, body, out response, out error, out statusCode);
        }

        public static bool PostJson(string path, string token, object body, out Dictionary<string, object> response, out string error, out int statusCode)
        {
            response = new Dictionary<string, object>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] reply;
            bool sent = Post(path, token, Encoding.UTF8.GetBytes(serializer.Serialize(body)), out reply, out statusCode, out error);
            if (reply == null || reply.Length == 0) return sent;
            try { response = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reply)) ?? response; }
            catch (Exception ex)
            {
                if (sent) error = "The cloud reply is not JSON: " + SecurityHelpers.DescribeError(ex);
                return false;
            }
            return sent;
        }

        /// <summary>
        /// Sends one POST and returns the raw reply. Any status other than 2xx fails with
        /// CloudExporter.HttpErrorMessage; a failure before a reply leaves statusCode at 0.
        /// </summary>
        internal static bool Post(string path, string token, byte[] body, out byte[] reply, out int statusCode, out string error)
        {
            reply = null;
            statusCode = 0;
            error = "";
            Uri baseUri;
            if (!AgentConfig.TryParseHttpsUrl(AgentConfig.Load().CloudUrl, out baseUri))
            {
                error = "The cloud URL in the settings is not an absolute https address.";
                return false;
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, path));
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Timeout = 25000;
                request.ReadWriteTimeout = 25000;
                request.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(token)) request.Headers.Add(TextTable.TextEntry102(), TextTable.TextEntry103() + token);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    statusCode = (int)response.StatusCode;
                    reply = ReadAll(response);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    error = SecurityHelpers.DescribeError(ex);
                    return false;
                }
                using (response)
                {
                    statusCode = (int)response.StatusCode;
                    try { reply = ReadAll(response); } catch { }
                }
            }
            catch (Exception ex)
            {
                error = SecurityHelpers.DescribeError(ex);
                return false;
            }
            if (statusCode >= 200 && statusCode < 300) return true;
            error = CloudExporter.HttpErrorMessage(statusCode);
            return false;
        }

        private static byte[] ReadAll(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>Reports an account or sync event to the cloud; failures are ignored.</summary>
        public static void PostAccountEvent(AgentConfig config, string eventName, string detail)
        {
            try
            {
                Dictionary<string, object> response;
                string error;
                PostJson("account/events", config.CloudToken, new Dictionary<string, object> { { "email", config.CustomerEmail }, { "event", eventName }, { "detail", detail } }, out response, out error);
            }
            catch { }
        }
    }

    public static class RetryHelper
    {
        public delegate bool RequestSender(string emailProof, out Dictionary<string, object> result, out string error, out int statusCode);

        /// <summary>The reply key by which the cloud asks for an e-mail verification code.</summary>
        public const string EmailProofRequiredKey = "emailProofRequired";

        /// <summary>
        /// Sends once without an e-mail proof. When the reply asks for one, the proof comes from
        /// requestEmailProof (null stops) and the request is sent again with it. conflict tells a
        /// 409 reply, the account that already exists.
        /// </summary>
        public static bool TryRetryWithCode(RequestSender send, Func<string> requestEmailProof, out Dictionary<string, object> response, out string error, out bool conflict)
        {
            int statusCode;
            bool sent = send(null, out response, out error, out statusCode);
            object asked;
            if (response != null && response.TryGetValue(EmailProofRequiredKey, out asked) && Equals(asked, true))
            {
                string proof = requestEmailProof();
                if (proof == null)
                {
                    conflict = false;
                    error = "The e-mail address was not verified.";
                    return false;
                }
                sent = send(proof, out response, out error, out statusCode);
            }
            conflict = !sent && statusCode == 409;
            return sent;
        }
    }

    /// <summary>Reads the report list that the cloud's account status reply carries.</summary>
    public static class ReportSelectionForm
    {
        public static bool HasReportAccess(Dictionary<string, object> reply, string report)
        {
            object reports;
            return reply != null && reply.TryGetValue(TextTable.TextEntry814(), out reports) && Array.IndexOf(ParseReportList(reports), report) >= 0;
        }

        public static string[] ParseReportList(object value)
        {
            List<string> reports = new List<string>();
            IEnumerable items = value as IEnumerable;
            if (value is string || items == null) return reports.ToArray();
            foreach (object item in items)
                if (item != null) reports.Add(Convert.ToString(item));
            return reports.ToArray();
        }
    }
}
