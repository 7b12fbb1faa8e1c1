// 日志服务与数据库服务的替代程序（stand-in）：POST /log/add 写入 log.txt，POST /database/query 在 SQLite 上执行 SQL。
// Stand-in for the unavailable log service and database service: /log/add appends to log.txt, /database/query runs SQL on SQLite.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

if (args.Length < 1 || !int.TryParse(args[0], out int port)) {
    Console.Error.WriteLine("Usage: Services <port> [dataFolder]");
    return 1;
}
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
Directory.CreateDirectory(folder);
var logLock = new object();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Services listening on http://127.0.0.1:{port}/");

// Ctrl+C / SIGTERM：停止监听，主循环随之退出
bool stopping = false;
void Stop(PosixSignalContext c) { c.Cancel = true; stopping = true; try { listener.Stop(); } catch { } }
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

while (!stopping) {
    HttpListenerContext ctx;
    try {
        ctx = listener.GetContext();
    } catch {
        break;
    }
    try {
        Handle(ctx);
    } catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        try { ctx.Response.Abort(); } catch { }
    }
}
try { listener.Close(); } catch { }
return 0;

void Handle(HttpListenerContext ctx) {
    string path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
    object result;
    int status = 200;
    if (ctx.Request.HttpMethod != "POST" || (path != "/log/add" && path != "/database/query")) {
        status = 404;
        result = Result(0, "Not found: " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath, null);
    } else {
        try {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) {
                body = reader.ReadToEnd();
            }
            using var doc = JsonDocument.Parse(body);
            result = path == "/log/add" ? AddLog(doc.RootElement) : Query(doc.RootElement);
        } catch (Exception ex) {
            result = Result(0, ex.Message, null);
        }
    }
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(result, json);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

object AddLog(JsonElement e) {
    var sb = new StringBuilder($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]{Environment.NewLine}");
    foreach (string name in new[] { "Application", "Function", "Parameter", "Message", "ExceptionMessage", "StackTrace", "Extra" }) {
        string value = e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
        sb.Append($"  {name}: {value}{Environment.NewLine}");
    }
    lock (logLock) {
        File.AppendAllText(Path.Combine(folder, "log.txt"), sb.ToString());
        Console.Write(sb);
    }
    return Result(1, null, null);
}

object Query(JsonElement e) {
    string db = e.TryGetProperty("Database", out var d) ? Path.GetFileName(d.GetString() ?? "") : "";
    string sql = e.TryGetProperty("Information", out var t) ? t.GetString() : null;
    if (db == "" || string.IsNullOrWhiteSpace(sql)) {
        return Result(0, "Database and Information are required", null);
    }
    var rows = new List<Dictionary<string, object>>();
    using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, db + ".db"), Pooling = false }.ToString())) {
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        // 多语句时逐个结果集读取，所有行合并返回
        do {
            while (reader.Read()) {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < reader.FieldCount; i++) {
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
        } while (reader.NextResult());
    }
    return Result(1, null, rows);
}

static object Result(int code, string message, object data) => new { Code = code, Message = message, Data = data };
