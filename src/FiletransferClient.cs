using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace IPSnap;

/// <summary>
/// Laddar upp en fil till tjänsten med ett multipart-POST. Kastar aldrig: fel blir ett UploadResult.
/// </summary>
internal sealed class FiletransferClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _uploadUrl;
    private readonly string _apiKey;

    public FiletransferClient(string uploadUrl, string apiKey)
    {
        _uploadUrl = uploadUrl;
        _apiKey = apiKey;
    }

    public async Task<UploadResult> UploadAsync(byte[] data, string name, string contentType, bool gallery)
    {
        try
        {
            var file = new ByteArrayContent(data);
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var form = new MultipartFormDataContent
            {
                { file, "file", name },
                { new StringContent(gallery ? "true" : "false"), "gallery" }
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, _uploadUrl) { Content = form };
            // Utan nyckel laddas det upp anonymt.
            if (!string.IsNullOrEmpty(_apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            Dictionary<string, string?>? json = null;
            try { json = JsonSerializer.Deserialize<Dictionary<string, string?>>(body); } catch (JsonException) { }
            string? Field(string key) => json != null && json.TryGetValue(key, out var value) ? value : null;

            return response.IsSuccessStatusCode
                ? new UploadResult(true, Field("url"), Field("deletion_url"), null)
                : new UploadResult(false, null, null, Field("error") ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex)
        {
            return new UploadResult(false, null, null, ex.Message);
        }
    }
}
