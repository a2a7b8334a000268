/*
 * Sends JSON requests to a licensing server over HTTPS and returns the decoded reply as a
 * dictionary. The constructor forces TLS 1.2 and accepts a server certificate only when the
 * SHA-256 hash of its raw data equals one fixed hex string, whatever the chain errors. The base
 * address comes from FENNORIO_SERVER or a built-in host. Request turns a non-success status into
 * InvalidOperationException, which ApiResponse.Message uses to tell a server refusal from a
 * connection failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// ===================================================================== licensing server
public sealed class LicenseApi : IDisposable {
    private readonly HttpClient client;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public LicenseApi() {
        // ServicePointManager is process-wide, so this protocol choice applies to every connection
        // the process opens afterwards, not only this client's.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var handler = new WebRequestHandler {
            ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
                if (certificate == null) return false;
                // The hash is compared as uppercase hex with BitConverter's dashes removed. A null
                // certificate is refused before hashing.
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "") == "8FC28A17F44F2ACA8BF8D5D25A0F5FC138E074CF7E4DF7796B3660978E1FADEC";
            }
        };
        // FENNORIO_SERVER (host:port) points the client at another server; the pin above still holds.
        client = new HttpClient(handler) { BaseAddress = new Uri("https://" + (Environment.GetEnvironmentVariable("FENNORIO_SERVER") ?? "203.0.113.7:8443") + "/"), Timeout = TimeSpan.FromSeconds(15) };
    }
    public async Task<Dictionary<string, object>> Request(string route, object payload, Dictionary<string, string> headers) {
        // A null payload selects GET with no body, and any other payload is serialized to JSON and
        // sent by POST.
        using (var request = new HttpRequestMessage(payload == null ? HttpMethod.Get : HttpMethod.Post, route)) {
            if (payload != null) request.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
            if (headers != null) foreach (var header in headers) request.Headers.Add(header.Key, header.Value);
            using (var response = await client.SendAsync(request)) {
                var body = await response.Content.ReadAsStringAsync();
                // The body is parsed before the status check so that an error reply's "error"
                // field can become the exception text. A body that does not parse throws instead,
                // and ApiResponse.Message reports that as a lost connection.
                var data = json.Deserialize<Dictionary<string, object>>(body);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(data.ContainsKey("error") ? (string)data["error"] : "Serwer licencji jest niedostępny.");
                return data;
            }
        }
    }
    public void Dispose() { client.Dispose(); }
}

public static class ApiResponse {
    // A refusal from the server keeps its text; any other failure counts as a lost connection.
    public static string Message(Exception error) {
        // Only InvalidOperationException, which Request raises for a non-success status, keeps its
        // message. Timeouts, network and parse errors show the retrying-connection text.
        return error is InvalidOperationException ? error.Message : "Brak połączenia z VPS. Trwa ponawianie…";
    }
}
