using ThirdParty.Json.LitJson;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace LanvaRix.CAD.Utils
{
    /// <summary>
    /// Collects text and file fields and sends them, with the given headers, as one multipart/form-data POST.
    /// </summary>
    public class HttpRequestClient
    {
        private readonly JsonData _headers;
        private readonly string _boundary = "----LanvaRix" + DateTime.Now.Ticks.ToString("x");
        private readonly MemoryStream _body = new MemoryStream();

        public HttpRequestClient(JsonData headers)
        {
            _headers = headers;
        }

        public void SetFieldValue(string name, string value)
        {
            Write(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", _boundary, name, value));
        }

        public void SetFieldValue(string name, string fileName, string contentType, byte[] content)
        {
            Write(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n", _boundary, name, fileName, contentType));
            _body.Write(content, 0, content.Length);
            Write("\r\n");
        }

        /// <summary>
        /// Sends in the background. Progress reaches 100 once the answer is in; the completed handler then runs
        /// with the answer, or the error or cancellation that ended the request. The request is sent as data, so
        /// the file event's arguments are made through their internal constructor, the only one there is.
        /// </summary>
        public void Upload(string url, UploadProgressChangedEventHandler uploadProgressChanged, UploadFileCompletedEventHandler uploadFileCompleted)
        {
            Write(string.Format("--{0}--\r\n", _boundary));
            var client = new WebClient();
            foreach (string key in (_headers as IDictionary).Keys)
            {
                client.Headers.Add(key, _headers[key].ToString());
            }
            client.Headers.Add("Content-Type", "multipart/form-data; boundary=" + _boundary);
            if (uploadProgressChanged != null)
                client.UploadProgressChanged += uploadProgressChanged;
            client.UploadDataCompleted += (sender, e) =>
            {
                if (e.Error != null)
                    Logger.LogError("upload failed!", url, e.Error);
                var args = (UploadFileCompletedEventArgs)Activator.CreateInstance(typeof(UploadFileCompletedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new object[] { e.Error == null && !e.Cancelled ? e.Result : null, e.Error, e.Cancelled, e.UserState }, null);
                uploadFileCompleted?.Invoke(sender, args);
                client.Dispose();
            };
            client.UploadDataAsync(new Uri(url), "POST", _body.ToArray());
        }

        private void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _body.Write(bytes, 0, bytes.Length);
        }
    }
}
