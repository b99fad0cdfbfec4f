// Replacement for the cloud service that the plug-in talks to (not the real service). The job and drawing API
// works for real on the Store: it checks the signed X-FS headers and keeps data per X-FS-Orgcode. The login
// (one demo user, confirmed by opening the QR code's URL) and the push channel are plain stand-ins.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer
{
    public static class CloudServerApp
    {
        /// <summary>The plug-in's Config.AppId and Config.Secret, which sign its requests.</summary>
        public const string AppId = "YOUR_APP_ID";
        public const string Secret = "YOUR_APP_SECRET";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<Store>();
            builder.Services.AddSingleton<Push>();
            builder.Services.AddSingleton<Login>();
            var app = builder.Build();
            app.UseWebSockets();
            var store = app.Services.GetRequiredService<Store>();
            var push = app.Services.GetRequiredService<Push>();
            var login = app.Services.GetRequiredService<Login>();
            login.Map(app);
            push.Map(app);
            MapApi(app, store, push);
            return app;
        }

        private static void MapApi(WebApplication app, Store store, Push push)
        {
            app.MapPost("/api/user/auth/id2uid", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                if ((string)body["appID"] != AppId) return Refuse("应用不存在！");
                return Ok(string.Format("U{0:D8}", (int)body["userID"]));
            });
            app.MapGet("/files/{org}/{guid}", (string org, string guid) => Serve(store.Org(org).Drawing(guid)?.FilePath));
            app.MapGet("/thumbs/{org}/{guid}", (string org, string guid) => Serve(store.Org(org).Drawing(guid)?.ThumbPath));

            var api = app.MapGroup("/api");
            api.AddEndpointFilter(async (context, next) =>
            {
                var headers = context.HttpContext.Request.Headers;
                string time = headers["X-FS-Time"];
                if (headers["X-FS-Appid"] != AppId || string.IsNullOrEmpty(time) || headers["X-FS-Token"] != Token(time))
                    return Refuse("签名错误！");
                if (string.IsNullOrEmpty(headers["X-FS-Orgcode"]))
                    return Refuse("请先登录！");
                return await next(context);
            });
            api.MapPost("/job/list", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var search = (string)body["searchString"] ?? "";
                DateTime? since = null;
                int? status = null;
                foreach (var filter in body["filterInfo"] as JsonArray ?? new JsonArray())
                {
                    var name = filter["name"];
                    if ((string)filter["region"] == "create_at")
                        since = DateTime.UtcNow.AddDays((string)name == "lastWeek" ? -7 : -30);
                    if ((string)filter["region"] == "status")
                        status = (int)name;
                }
                // The matches come with their ancestor folders, as the client builds its tree from the list.
                var answer = new HashSet<JobRecord>();
                foreach (var match in org.Jobs.Where(j => !j.IsDelete && j.Title.Contains(search)
                    && (since == null || j.CreateAt >= since) && (status == null || j.Status == status)))
                {
                    for (var job = match; job != null && answer.Add(job); job = org.Job(job.ParentId)) { }
                }
                return Ok(org.Jobs.Where(answer.Contains).ToList());
            }));
            api.MapPost("/job/add", (HttpRequest request) => Handle(request, store, push, (org, body) =>
            {
                var parentId = (int)body["parent_id"];
                var title = (string)body["title"];
                if (string.IsNullOrWhiteSpace(title)) return Refuse("名称不能为空！");
                if (parentId != -1 && org.Job(parentId) == null) return Refuse("上级目录不存在！");
                var job = new JobRecord
                {
                    Id = org.NextId(), ParentId = parentId, Title = title, Type = (int)body["type"],
                    CustomerId = (int?)body["customer_id"] ?? 0, CreateAt = DateTime.UtcNow
                };
                org.Jobs.Add(job);
                return Ok(job.Id);
            }));
            api.MapPost("/job/update", (HttpRequest request) => Handle(request, store, push, (org, body) =>
            {
                var job = org.Job((int)body["id"]);
                if (job == null) return Refuse("订单不存在！");
                var subtree = Subtree(org, job).ToList();
                if ((int?)body["is_delete"] == 1)
                {
                    subtree.ForEach(j => j.IsDelete = true);
                    org.Drawings.Where(d => subtree.Any(j => j.Id == d.JobId)).ToList().ForEach(d => d.IsDelete = true);
                    return Ok(null);
                }
                var title = (string)body["title"];
                var parentId = (int?)body["parent_id"] ?? job.ParentId;
                if (string.IsNullOrWhiteSpace(title)) return Refuse("名称不能为空！");
                if (parentId != -1 && (org.Job(parentId) == null || subtree.Any(j => j.Id == parentId)))
                    return Refuse("上级目录不存在！");
                job.Title = title;
                job.ParentId = parentId;
                return Ok(null);
            }));
            api.MapPost("/drawing/list", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var jobId = int.Parse(body["job_id"].ToString());
                return Ok(new { dxf = org.Drawings.Where(d => d.JobId == jobId && !d.IsDelete).ToList() });
            }));
            api.MapPost("/drawing/detail", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var drawing = org.Drawing((string)body["guid"]);
                return drawing == null ? Refuse("图纸不存在！") : Ok(drawing);
            }));
            api.MapPost("/drawing/status", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var guid = (string)body["guid"];
                var drawing = org.Drawings.Find(d => d.Guid == guid);
                return drawing == null ? Refuse("图纸不存在！") : Ok(new { status = drawing.IsDelete ? 3 : drawing.HandleStatus });
            }));
            // A batch: drawings it does not know are passed over.
            api.MapPost("/drawing/update", (HttpRequest request) => Handle(request, store, push, (org, body) =>
            {
                foreach (var item in body.AsArray())
                {
                    var drawing = org.Drawing((string)item["guid"]);
                    if (drawing == null) continue;
                    if (item["drawing_name"] != null) drawing.Name = (string)item["drawing_name"];
                    if ((int?)item["is_delete"] == 1) drawing.IsDelete = true;
                }
                return Ok(null);
            }));
            api.MapPost("/drawing/upload", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var files = form.Files.GetFiles("files");
                var thumbs = form.Files.GetFiles("thumbnails");
                return Handle(request, store, push, form["data"], (org, data) =>
                {
                    var guids = new List<string>();
                    var index = 0;
                    foreach (var entry in data.AsObject())
                    {
                        var jobId = (int)entry.Value["job_id"];
                        if (index >= files.Count) return Refuse("缺少图纸文件！");
                        if (org.Job(jobId) == null) return Refuse("订单不存在！");
                        var guid = (string)entry.Value["guid"];
                        var drawing = org.Drawing(guid);
                        if (drawing == null)
                        {
                            drawing = new DrawingRecord { Guid = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString("N") : guid };
                            org.Drawings.Add(drawing);
                        }
                        drawing.Name = Path.GetFileNameWithoutExtension(entry.Key);
                        drawing.Extension = Path.GetExtension(entry.Key);
                        drawing.JobId = jobId;
                        Keep(request, org, drawing, files[index], index < thumbs.Count ? thumbs[index] : null, (string)entry.Value["hash"]);
                        guids.Add(drawing.Guid);
                        index++;
                    }
                    return Ok(guids);
                });
            });
            api.MapPost("/drawing/update_file", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var fields = new JsonObject { ["guid"] = form["guid"].ToString(), ["hash"] = form["hash"].ToString() };
                return Handle(request, store, push, fields.ToJsonString(), (org, body) =>
                {
                    var drawing = org.Drawing((string)body["guid"]);
                    if (drawing == null) return Refuse("图纸不存在！");
                    if (form.Files["file"] == null) return Refuse("缺少图纸文件！");
                    Keep(request, org, drawing, form.Files["file"], form.Files["thumbnail"], (string)body["hash"]);
                    return Ok(drawing.Guid);
                });
            });
            api.MapPost("/dir/list", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var search = (string)body["searchString"] ?? "";
                return Ok(org.Dirs.Where(d => d.Type == (string)body["type"] && d.Name.Contains(search)).ToList());
            }));
            api.MapPost("/drawing/library/list", (HttpRequest request) => Handle(request, store, null, (org, body) =>
            {
                var dir = org.Dirs.Find(d => d.Id == (int)body["dir_id"]);
                if (dir == null) return Refuse("图纸库不存在！");
                var size = Math.Max((int?)body["pageSize"] ?? 10, 1);
                var page = Math.Max((int?)body["pageNum"] ?? 1, 1);
                return Ok(new { list = dir.Drawings.Skip((page - 1) * size).Take(size).ToList(), total = dir.Drawings.Count });
            }));
        }

        /// <summary>
        /// Runs one request of the organisation in the headers on its JSON body, one at a time per organisation;
        /// a change that succeeded is pushed to that organisation's sockets.
        /// </summary>
        private static async Task<IResult> Handle(HttpRequest request, Store store, Push push, Func<Organisation, JsonNode, IResult> action)
        {
            string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
            return Handle(request, store, push, body, action);
        }

        private static IResult Handle(HttpRequest request, Store store, Push push, string body, Func<Organisation, JsonNode, IResult> action)
        {
            string code = request.Headers["X-FS-Orgcode"];
            var org = store.Org(code);
            IResult result;
            try
            {
                var json = JsonNode.Parse(body);
                lock (org)
                {
                    result = action(org, json);
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException || e is NullReferenceException)
            {
                result = Refuse("参数错误：" + e.Message);
            }
            if (push != null && result is IValueHttpResult value && value.Value is Answer answer && answer.status == 0)
                push.Changed(code, request.Path);
            return result;
        }

        private static void Keep(HttpRequest request, Organisation org, DrawingRecord drawing, IFormFile file, IFormFile thumbnail, string hash)
        {
            var baseUrl = string.Format("{0}://{1}", request.Scheme, request.Host);
            drawing.FilePath = Path.Combine(org.FilesDir, drawing.Guid + drawing.Extension);
            using (var stream = File.Create(drawing.FilePath))
            {
                file.CopyTo(stream);
            }
            drawing.Hash = string.IsNullOrEmpty(hash) ? Convert.ToHexString(MD5.HashData(File.ReadAllBytes(drawing.FilePath))) : hash;
            drawing.FileUrl = string.Format("{0}/files/{1}/{2}", baseUrl, request.Headers["X-FS-Orgcode"], drawing.Guid);
            if (thumbnail == null) return;
            drawing.ThumbPath = Path.Combine(org.FilesDir, drawing.Guid + ".png");
            using (var stream = File.Create(drawing.ThumbPath))
            {
                thumbnail.CopyTo(stream);
            }
            drawing.ThumbUrl = string.Format("{0}/thumbs/{1}/{2}", baseUrl, request.Headers["X-FS-Orgcode"], drawing.Guid);
        }

        private static IEnumerable<JobRecord> Subtree(Organisation org, JobRecord job)
        {
            yield return job;
            foreach (var child in org.Jobs.Where(j => j.ParentId == job.Id && !j.IsDelete).ToList())
            {
                foreach (var j in Subtree(org, child)) yield return j;
            }
        }

        private static IResult Serve(string path)
        {
            return path != null && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        }

        /// <summary>Lowercase hex MD5 of appid, secret and time joined by newlines, as the plug-in signs.</summary>
        public static string Token(string time)
        {
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes(string.Format("{0}\n{1}\n{2}", AppId, Secret, time)));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public static IResult Ok(object data)
        {
            return Results.Json(new Answer { status = 0, msg = "", data = data });
        }

        public static IResult Refuse(string msg)
        {
            return Results.Json(new Answer { status = 1, msg = msg });
        }

        public class Answer
        {
            public int status { get; set; }
            public string msg { get; set; }
            public object data { get; set; }
        }
    }
}
