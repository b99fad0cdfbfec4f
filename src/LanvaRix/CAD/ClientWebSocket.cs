/*
 * Holds one WebSocket subscription to a per-organization, per-group topic and passes the decoded
 * payload of each message to a caller's handler. The constructor fixes the URL. Connect opens the
 * socket, starts a 20-second keep-alive timer, and then receives whole messages in a loop until
 * the socket closes or is cleared. Close stops that loop through the Loop flag and closes the
 * socket, while Dispose releases the socket and timer and sets both fields to null. Each message
 * is parsed as JSON into WebSocketMessage, whose PayLoad property decodes the payload field with
 * Base64Helper.
 */
using LanvaRix.CAD.Utils;
using ObroNex.utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LanvaRix.CAD
{
    /// <summary>
    /// lanvarix 客户端websocket
    /// </summary>
    public class LanvaRixClientWebSocket
    {
        private string _orgCode;
        private string _groupID;
        private string _serverUrl;
        private ClientWebSocket _webSocket;
        private readonly CancellationToken _cancellation = new CancellationToken();

        private System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Set by Connect and cleared by Close; the receive loop checks it once per received
        /// message.
        /// </summary>
        bool Loop;
        public LanvaRixClientWebSocket(string OrgCode, string GroudID)
        {
            _orgCode = OrgCode;
            _groupID = GroudID;
            _serverUrl = string.Format("{0}/lanvarix_plugin_{1}/{2}?subscriptionType=Exclusive", Config.WSUrl,_orgCode,_groupID);
        }

        /// <summary>
        /// This is async void, so the caller cannot await it. A failure in connecting, receiving or
        /// parsing is only logged, and the loop is over after that.
        /// </summary>
        public async void Connect(WebSocketHandler webSocketHandler)
        {
            try
            {
                _webSocket = new ClientWebSocket();
                await _webSocket.ConnectAsync(new Uri(_serverUrl), CancellationToken.None);

                KeepAlive();
                Loop = true;
                while (Loop)
                {
                    // The loop ends once the socket is gone or no longer open, as nothing more can be received.
                    if (_webSocket == null)
                        break;
                    if (_webSocket.State == WebSocketState.Open)
                    {
                        // Each receive reads into a fresh 1024-byte buffer; the parts of a longer message are
                        // joined until its end.
                        var data = new byte[1024];
                        var message = new MemoryStream();
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(data), CancellationToken.None);
                            message.Write(data, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        // TextUtil.ByteCut is applied to the joined bytes; when it leaves nothing,
                        // the message is skipped without calling the handler.
                        var receivedBytes = TextUtil.ByteCut(message.ToArray());

                        if (receivedBytes.Length == 0)
                            continue;

                        var json = System.Text.Encoding.UTF8.GetString(receivedBytes, 0, receivedBytes.Length);
                        var webSocketMessage = JsonConvert.DeserializeObject<WebSocketMessage>(json);
                        webSocketHandler(webSocketMessage.PayLoad);
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message, "", ex);
            }
        }

        /// <summary>
        /// Uses a Windows Forms timer, so Tick is raised through the message loop of the thread
        /// that owns the timer.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                _timer.Stop();
                _timer.Interval = 20000;//20秒
                var msg = "{ \"messageId\": \"CAAQACAAMAE=\"}";
                // Each tick sends the fixed msg text, encoded with Encoding.Default, as one
                // complete text frame on whatever _webSocket is current.
                _timer.Tick += async delegate (object s, EventArgs e1)
                {
                    _webSocket.SendAsync(new ArraySegment<byte>(System.Text.Encoding.Default.GetBytes(msg)), WebSocketMessageType.Text, true,
                        CancellationToken.None);
                };
                _timer.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message, "", e);
            }
        }

        /// <summary>
        /// 关闭webscoket
        /// </summary>
        public async void Close()
        {
            try
            {
                // Closing is tried only on a socket that has left state None and is not Aborted.
                // Loop is cleared first, so the receive loop stops at its next check.
                if (_webSocket != null && _webSocket.State != WebSocketState.None && _webSocket.State != WebSocketState.Aborted)
                {
                    Loop = false;
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "normal closure", CancellationToken.None);

                    // The timer is stopped only in this branch, together with the close.
                    if (_timer != null)
                    {
                        _timer.Stop();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Close:" + e.Message, "", e);
            }
        }

        /// <summary>
        /// 释放webscoket
        /// </summary>
        public void Dispose()
        {
            try
            {
                // A socket still in state None is left untouched, and in that case the timer is
                // not disposed either.
                if (_webSocket == null || _webSocket.State == WebSocketState.None)
                    return;
                _webSocket.Dispose();
                _timer.Dispose();
                _timer = null;
                // Clearing _webSocket makes Connect's loop break at its null check on the next
                // pass.
                _webSocket = null;
            }
            catch (Exception e)
            {
                Logger.LogError("Dispose:" + e.Message, "", e);
            }
        }
        /// <summary>
        /// Receives the payload as decoded text, one call per non-empty message.
        /// </summary>
        public delegate void WebSocketHandler(string data);
    }

    class WebSocketMessage
    {
        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        /// <summary>
        /// The property is private, but Json.NET still fills it because of JsonProperty; outside
        /// code reaches it only through PayLoad.
        /// </summary>
        [JsonProperty("payload")]
        private string _payload { get; set; }

        [JsonProperty("publishTime")]
        public DateTime PublishTime { get; set; }

        [JsonProperty("eventTime")]
        public DateTime EventTime { get; set; }

        /// <summary>
        /// Decodes _payload again on every read; the result is not cached.
        /// </summary>
        public string PayLoad
        {
            get
            {
                return Base64Helper.Base64Decode(_payload);
            }
        }
    }
}
