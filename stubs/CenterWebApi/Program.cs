// Stand-in for the DCS central web API, not the centre itself: it serves the metadata
// tables from a folder of JSON files, one per Get...Changes name, each an array of row
// objects, and answers as the centre does: each answer a JSON string that holds the
// compact JSON (double-encoded).
// Usage: CenterWebApi [prefix] [data folder]
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/DCS/";
var folder = args.Length > 1 ? args[1] : "data";
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
// The versions that ApplySendVersions is posted, in the order of its answer, and their tables.
var tables = new (string Seq, string Name)[]
{
    ("provinceseq", "GetProvinceChanges"), ("regionseq", "GetRegionChanges"), ("stationseq", "GetStationChanges"),
    ("parametrseq", "GetParameterChanges"), ("standardMSGTimeseq", "GetstandardMSGTimeChanges"),
    ("MonthlySensorMinMaxseq", "GetMonthlySensorMinMaxChanges"), ("userseq", "GetUserChanges"),
    ("roleseq", "GetRoleChanges"), ("procedureseq", "GetProcedureChanges"),
};

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"central web API stand-in listening on {prefix}");
while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Answer(context);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e.Message);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

void Answer(HttpListenerContext context)
{
    var name = context.Request.Url!.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
    JsonNode answer;
    if (name == "ApplySendVersions" && context.Request.HttpMethod == "POST")
    {
        // For each table: how many of the centre's rows are newer than the posted
        // version (all when that is null), or null when none is.
        using var body = new StreamReader(context.Request.InputStream);
        var versions = JsonNode.Parse(body.ReadToEnd())?["DCSMetaDaraTable"]?.AsArray().FirstOrDefault();
        var counts = new JsonObject();
        foreach (var (seq, table) in tables)
        {
            var local = versions?[seq]?.GetValue<DateTime>();
            int newer = Rows(table).Count(row => local == null || row!["DateModified"]!.GetValue<DateTime>() > local);
            counts[seq] = newer == 0 ? null : newer;
        }
        answer = counts;
    }
    else if (tables.Any(t => t.Name == name))
        answer = Rows(name);
    else
    {
        context.Response.StatusCode = 404;
        return;
    }
    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer.ToJsonString(json), json));
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
}

JsonArray Rows(string table)
{
    var path = Path.Combine(folder, table + ".json");
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsArray() : new JsonArray();
}
