// Stand-in for the upload service's server, which can't be had here. It listens on loopback at the
// port it is given, takes the program's multipart POST (parts "file" and "gallery", optional
// "Authorization: Bearer <key>"), keeps each file in a folder of its own and gives it back by GET.
// Usage: dotnet run --project stubs/UploadServer -- <port> [api-key]
var port = args.Length > 0 ? args[0] : "5055";
var apiKey = args.Length > 1 ? args[1] : "";
var folder = Directory.CreateTempSubdirectory("ipsnap-uploads-").FullName;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/upload", async (HttpRequest request) =>
{
    // No key is an anonymous upload; a key must be the one the server was started with.
    var auth = request.Headers.Authorization.ToString();
    if (auth != "" && auth != $"Bearer {apiKey}")
        return Results.Json(new { error = "Ogiltig API-nyckel" }, statusCode: 401);
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file == null)
        return Results.Json(new { error = "Ingen fil i begäran" }, statusCode: 400);

    var id = Guid.NewGuid().ToString("N")[..12] + Path.GetExtension(file.FileName);
    await using (var stream = File.Create(Path.Combine(folder, id)))
        await file.CopyToAsync(stream);
    Console.WriteLine($"upload: {file.FileName}, {file.Length} bytes, gallery={request.Form["gallery"]}, " +
                      (auth == "" ? "anonymous" : "keyed") + $" -> {id}");
    return Results.Json(new { url = $"http://127.0.0.1:{port}/f/{id}" });
});

app.MapGet("/f/{id}", (string id) =>
{
    var path = Path.Combine(folder, Path.GetFileName(id));
    var type = Path.GetExtension(id) == ".mp4" ? "video/mp4" : "image/png";
    return File.Exists(path) ? Results.File(path, type) : Results.NotFound();
});

Console.WriteLine($"upload server on http://127.0.0.1:{port}/upload, files in {folder}");
app.Run();
