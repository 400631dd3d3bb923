/*
 * Posts a text payload over HTTP to an endpoint resolved against a caller-supplied base URL.
 * Success comes back as a bool, and the response body and a failure description come back through
 * out parameters. The shorter overload discards the body. The longer one checks the URL and key,
 * sends the UTF-8 bytes, and counts only status 200 or 202 as success. Web errors that carry an
 * HTTP response still yield their status code and body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Reporting
{
  public static class HttpPoster
  {
    public static bool TryPost(string baseUrl, string apiKey, string payload, out string error) { string response; return TryPost(baseUrl, apiKey, payload, out response, out error); }
    public static bool TryPost(string baseUrl, string apiKey, string payload, out string response, out string error) {
      response = TextTable.TextEntry4();
      error = TextTable.TextEntry4();
      try {
        Uri baseUri;
        // The key is matched against a table pattern before any network call; a null key is
        // replaced by a table entry so the match does not throw.
        if (!AgentConfig.TryParseHttpsUrl(baseUrl, out baseUri) || !Regex.IsMatch(apiKey ?? TextTable.TextEntry4(), TextTable.TextEntry7())) {
          error = TextTable.TextEntry98();
          return false;
        }
        // This setting is process-wide, so it also applies to every later request made through
        // ServicePointManager.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Uri endpoint = new Uri(baseUri, TextTable.TextEntry99());
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = TextTable.TextEntry100();
        request.ContentType = TextTable.TextEntry101();
        request.Timeout = 25000;
        request.ReadWriteTimeout = 25000;
        // Redirects are not followed, so a 3xx reply reaches the status check below and returns
        // false.
        request.AllowAutoRedirect = false;
        request.Headers.Add(TextTable.TextEntry102(), TextTable.TextEntry103() + apiKey);
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        // The length is the UTF-8 byte count, not the character count; "é" is one char but two
        // bytes.
        request.ContentLength = bytes.Length;
        using (Stream stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
        using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse()) {
          using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8)) { response = reader.ReadToEnd(); }
          if (httpResponse.StatusCode == HttpStatusCode.OK || httpResponse.StatusCode == HttpStatusCode.Accepted) return true;
          error = TextTable.TextEntry104() + (int)httpResponse.StatusCode + TextTable.TextEntry105() + httpResponse.StatusDescription;
          return false;
        }
      }
      catch (WebException webEx) {
        if (webEx.Response is HttpWebResponse) {
          HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response;
          // Unlike the normal path, this description holds only the numeric code; reading the body
          // is best-effort and failures are ignored.
          error = TextTable.TextEntry104() + (int)errorResponse.StatusCode;
          try { using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8)) { response = errorReader.ReadToEnd(); } }
          catch {}
        } else {
          // Covers errors that carry no HTTP response, such as a timeout after 25000 ms.
          error = SecurityHelpers.DescribeError(webEx);
        }
        return false;
      }
      catch (Exception ex) { error = SecurityHelpers.DescribeError(ex); return false; }
    }
  }
}
