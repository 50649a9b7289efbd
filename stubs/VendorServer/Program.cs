// Stand-in for the vendor's servers agent-server.example, manage.example and diagnose-upload.example,
// which can't be reached here: HTTPS on 127.0.0.1:443 inside the "privitec" namespace (stubs/start.sh).
// Answers from a data file (args[0]) and keeps every post and upload in its state folder (args[1]).
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

JsonElement data = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
string posts = Directory.CreateDirectory(Path.Combine(args[1], "posts")).FullName;
string uploads = Directory.CreateDirectory(Path.Combine(args[1], "uploads")).FullName;
int postCount = 0;

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(args[1], "server.pem"), Path.Combine(args[1], "server.key")))));
var app = builder.Build();

// the targets registered for an agent MAC, else null
app.MapPost("/Agent/GetTargetIpList", (HttpRequest request) =>
    data.GetProperty("targets").TryGetProperty(request.Form["ag_mac"].ToString(), out JsonElement targets) ? targets.GetRawText() : "null");

// keeps the post; answers the extra OIDs of the model in md3, each followed by '|'
app.MapPost("/Agent/DataGathering", (HttpRequest request) =>
{
    var form = request.Form.ToDictionary(field => field.Key, field => field.Value.ToString());
    string name = Interlocked.Increment(ref postCount).ToString("D4") + "-" + form.GetValueOrDefault("targetip") + ".json";
    File.WriteAllText(Path.Combine(posts, name), JsonSerializer.Serialize(form));
    string model = Regex.Match(form.GetValueOrDefault("md3") ?? "", "\"(.*)\"").Groups[1].Value;
    return data.GetProperty("models").TryGetProperty(model, out JsonElement oids)
        ? string.Concat(oids.EnumerateArray().Select(oid => oid.GetString() + "|")) : "";
});

// the approval check never approves: waiting MACs are told so, any other is "not registered"
app.MapPost("/privitec/privitec_approval/checkDuplicateMAC.php", (HttpRequest request) =>
    data.GetProperty("waiting").EnumerateArray().Any(mac => mac.GetString() == request.Form["mac"].ToString())
        ? "{\"result\":\"false\",\"waiting_for_approval\":\"" + request.Form["mac"] + "\"}"
        : "{\"result\":\"true\"}");

// The upload check in this test only needs the first posted file kept, under its own file name.
app.MapPost("/snmpWalkData/upload.php", async (HttpRequest request) =>
{
    IFormFile file = request.Form.Files[0];
    using (var saved = File.Create(Path.Combine(uploads, Path.GetFileName(file.FileName))))
    {
        await file.CopyToAsync(saved);
    }
    return "OK";
});

app.Run();
