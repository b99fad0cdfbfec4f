using LanvaRix.CAD.Model;
using LanvaRix.CAD.Utils;
using ThirdParty.Json.LitJson;
using System;
using System.IO;
using System.Text;

namespace LanvaRix.CAD
{
    /// <summary>
    /// http请求参数
    /// </summary>
    class LanvaRixRequest
    {
        /// <summary>
        /// 请求路径
        /// </summary>
        string _url;
        /// <summary>
        /// 请求头内容
        /// </summary>
        JsonData _headDatas;
        /// <summary>
        /// 默认设置应用程序/JSON
        /// </summary>
        string _contentType = "application/json";
        /// <summary>
        /// 请求内容，通过 PostData set访问器赋值
        /// </summary>
        JsonData _postData = new JsonData();

        /// <summary>
        /// Headers, including time and token, are fixed here, so they reflect when this object was
        /// created, not when Post or an upload runs.
        /// </summary>
        public LanvaRixRequest(string url, User user)
        {
            // Fourteen digits from year to second, in UTC. X-FS-Time and the token are both built
            // from this one string, so they always match.
            string time = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            //header中的参数为必传，具体含义参照文档
            _headDatas = new JsonData();
            _headDatas["X-FS-Appid"] = Config.AppId;
            _headDatas["X-FS-Time"] = time;
            _headDatas["X-FS-Token"] = MakeToken(Config.AppId, Config.Secret, time);

            //登陆后需要加上用户UID和TeamCode
            if (!string.IsNullOrEmpty(user.UID)) _headDatas["X-FS-Uid"] = user.UID;
            // Like the UID above, the org code header is added only when non-empty, so before
            // login only app id, time and token are sent.
            if (!string.IsNullOrEmpty(user.TeamCode)) _headDatas["X-FS-Orgcode"] = user.TeamCode;

            _url = url;
        }

        public string Post()
        {
            return HttpUtil.Post(_url, _postData.ToJson(), _headDatas, null, _contentType);
        }

        public string PostNoHeader()
        {
            // Sends the same JSON body with no X-FS headers at all.
            return HttpUtil.Post(_url, _postData.ToJson(), null, null, _contentType);
        }

        private byte[] ReadFileToBytes(string file)
        {
            // A missing file throws, and so does a read error once it is logged, so no upload goes
            // out without its file.
            if (!File.Exists(file))
                throw new FileNotFoundException();

            // FileShare.ReadWrite lets the file be read while another handle still has it open for
            // writing.
            using (FileStream fs = new FileStream(file,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    byte[] bt = new byte[fs.Length];
                    fs.Read(bt, 0, bt.Length);
                    return bt;
                }
                catch (Exception ex)      // 处理 System.IO.IOException
                {
                    Logger.LogError("ReadFileToBytes failed!" + ex.Message, "", ex);
                    throw;
                }
            }

        }

        /// <summary>
        /// 添加上传数据
        /// </summary>
        public void MultipartUpload(string fileFullName, string thumbPath, JsonData postData, System.Net.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = null
            , System.Net.UploadFileCompletedEventHandler uploadFileCompletedEventHandler = null)
        {
            // The multipart client carries the same signed headers as the JSON requests.
            HttpRequestClient client = new HttpRequestClient(_headDatas);
            client.SetFieldValue("data", postData.ToJson());
            // A missing drawing throws FileNotFoundException here, while a missing thumbnail is
            // only skipped by the File.Exists check below.
            byte[] fileBytes = ReadFileToBytes(fileFullName);
            if (fileBytes != null)
                client.SetFieldValue("files", Path.GetFileName(fileFullName), "application/octet-stream", fileBytes);
            if (File.Exists(thumbPath))
            {
                byte[] thumbBytes = ReadFileToBytes(thumbPath);
                // The thumbnail part is named after the drawing's full path with its last four
                // characters swapped, e.g. plan.dwg becomes plan.png.
                string thumbFileName = $"{fileFullName.Substring(0, fileFullName.Length - 4)}.png";
                if (thumbBytes != null)
                    client.SetFieldValue("thumbnails", thumbFileName, "application/octet-stream", thumbBytes);
            }
            client.Upload(_url, uploadProgressChangedEventHandler, uploadFileCompletedEventHandler);
        }

        public void UploadDrawingFile(string fileFullName, string thumbPath, string guid, System.Net.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = null
            , System.Net.UploadFileCompletedEventHandler uploadFileCompletedEventHandler = null, string hash = "")
        {
            HttpRequestClient client = new HttpRequestClient(_headDatas);
            // Unlike MultipartUpload, these field names are singular and the thumbnail keeps its
            // own file name.
            client.SetFieldValue("guid", guid);
            // The hash field is always sent, even when it is empty.
            client.SetFieldValue("hash", hash);
            byte[] fileBytes = ReadFileToBytes(fileFullName);
            if (fileBytes != null)
                client.SetFieldValue("file", Path.GetFileName(fileFullName), "application/octet-stream", fileBytes);
            if (File.Exists(thumbPath))
            {
                byte[] thumbBytes = ReadFileToBytes(thumbPath);
                if (thumbBytes != null)
                    client.SetFieldValue("thumbnail", Path.GetFileName(thumbPath), "application/octet-stream", thumbBytes);
            }
            client.Upload(_url, uploadProgressChangedEventHandler, uploadFileCompletedEventHandler);
        }

        public JsonData PostData
        {
            set
            {
                _postData = value;
            }
        }

        /// <summary>
        /// contentType 默认设置应用程序/JSON；
        /// 上传文件可设置application/x-www-form-urlencoded
        /// 上传文本内容可设置
        /// text/xml;charset=UTF-8
        /// </summary>
        public string ContentType
        {
            set
            {
                _contentType = value;
            }
        }


        /// <summary>
        /// token生成方式 为MD5(appid\nsecret\ntime)
        /// </summary>
        /// <param name="appid"></param>
        /// <param name="secret"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        private String MakeToken(string appid, string secret, string time)
        {
            // Token is the lowercase hex MD5 of appid, secret and time joined by newlines: 32
            // characters, no dashes. Encoding.Default makes non-ASCII bytes depend on the
            // machine's code page.
            string temp = string.Format("{0}\n{1}\n{2}", appid, secret, time);
            return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(temp))).Replace("-", "").ToLower();
        }

    }
}
