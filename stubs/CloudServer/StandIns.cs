// Plain stand-ins for the login service and the push channel (not the real services). Login: one demo user;
// opening the QR code's URL stands for the phone's scan and confirms that request. Push: after each change to
// an organisation's jobs or drawings, every socket of that organisation gets a message whose payload is base64.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace CloudServer
{
    public class Login
    {
        private const int DemoUserId = 1001;
        private int _lastRequest;
        private readonly ConcurrentDictionary<int, string> _requests = new ConcurrentDictionary<int, string>();
        private readonly ConcurrentDictionary<string, int> _codes = new ConcurrentDictionary<string, int>();

        public void Map(WebApplication app)
        {
            app.MapPost("/emartApi/login/{app}/{version}/{action}/{id}", () =>
            {
                var request = Interlocked.Increment(ref _lastRequest);
                _requests[request] = "";
                return CloudServerApp.Ok(request.ToString());
            });
            app.MapGet("/wxauth/authurl.aspx", (int ID) =>
            {
                if (!_requests.ContainsKey(ID)) return Results.NotFound();
                var code = Guid.NewGuid().ToString("N");
                _codes[code] = DemoUserId;
                _requests[ID] = code;
                return Results.Text("已确认登录");
            });
            // Empty until the request is confirmed, then the code that the token is asked for with.
            app.MapGet("/login.aspx", (int ReqID) => Results.Text(_requests.TryGetValue(ReqID, out var code) ? code : ""));
            app.MapGet("/emartApi/user/token/{code}", (string code) => _codes.TryRemove(code, out var id)
                ? CloudServerApp.Ok(new { id, name = "演示用户" })
                : CloudServerApp.Refuse("登录已失效！"));
            app.MapGet("/svc/team.aspx", (string UnionID) => CloudServerApp.Ok(new[]
            {
                new { id = 1, name = "演示团队", code = "TEAM01", isAdmin = 1, isLastEnroll = 0 },
                new { id = 2, name = "设计部", code = "TEAM02", isAdmin = 0, isLastEnroll = 1 }
            }));
        }
    }

    public class Push
    {
        private const string TopicPrefix = "lanvarix_plugin_";
        private readonly ConcurrentDictionary<WebSocket, string> _sockets = new ConcurrentDictionary<WebSocket, string>();

        public void Map(WebApplication app)
        {
            app.Map("/ws/{topic}/{group}", async (HttpContext ctx, string topic) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest || !topic.StartsWith(TopicPrefix)) return Results.BadRequest();
                var socket = await ctx.WebSockets.AcceptWebSocketAsync();
                _sockets[socket] = topic.Substring(TopicPrefix.Length);
                var buffer = new byte[1024];
                try
                {
                    // What the client sends (its keep-alive) is read and dropped.
                    while (socket.State == WebSocketState.Open)
                    {
                        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (received.MessageType == WebSocketMessageType.Close)
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                }
                catch (WebSocketException)
                {
                }
                _sockets.TryRemove(socket, out _);
                return Results.Empty;
            });
        }

        public void Changed(string org, string change)
        {
            var payload = JsonSerializer.Serialize(new { org, change });
            var message = JsonSerializer.Serialize(new
            {
                messageId = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
                publishTime = DateTime.UtcNow
            });
            var bytes = Encoding.UTF8.GetBytes(message);
            foreach (var socket in _sockets.Where(s => s.Value == org).Select(s => s.Key))
            {
                lock (socket)
                {
                    try
                    {
                        socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    }
                    catch (AggregateException)
                    {
                        _sockets.TryRemove(socket, out _);
                    }
                }
            }
        }
    }
}
