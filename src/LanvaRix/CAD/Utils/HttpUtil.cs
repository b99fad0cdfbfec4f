using ThirdParty.Json.LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;


namespace LanvaRix.CAD.Utils
{
    /// <summary>
    /// Both wrappers log a failed request and throw it on, so callers never take the error for a
    /// response.
    /// </summary>
    public class HttpUtil
    {
        public static string Get(string url, Encoding encode = null)
        {
            string result;
            try
            {
                System.Net.WebClient client = new System.Net.WebClient()
                {
                    Encoding = Encoding.UTF8
                };
                // UTF-8 unless the caller passes another encoding.
                if (encode != null) client.Encoding = encode;
                result = client.DownloadString(url);
            }
            catch (Exception e)
            {
                Logger.LogError("http get failed!", url, e);
                throw;
            }
            return result;
        }

        public static string Post(string url, string postData = "", JsonData headDatas = null, Encoding encoding = null, string contentType = null, bool isAsync = false, System.Net.UploadDataCompletedEventHandler callBackUploadDataCompleted = null, string filePath = "")
        {
            try
            {
                string result;
                System.Net.WebClient client = new System.Net.WebClient()
                {
                    Encoding = Encoding.UTF8
                };
                if (encoding != null) client.Encoding = encoding;

                Console.WriteLine("http post data:" + postData);

                byte[] bytes = client.Encoding.GetBytes(postData);
                // With no content type the body is labelled as form data.
                if (contentType == null)
                {
                    contentType = "application/x-www-form-urlencoded";
                }


                try
                {
                    // Headers are copied from the JsonData map and empty values are skipped. Any
                    // failure while copying is swallowed, so the request still goes out, possibly
                    // with fewer headers.
                    if ((headDatas != null) && !string.IsNullOrEmpty(headDatas.ToJson()))
                    {
                        if (headDatas.Count > 0)
                        {
                            foreach (string key in (headDatas as System.Collections.IDictionary).Keys)
                            {
                                string headData = headDatas[key].ToString();
                                if (!string.IsNullOrEmpty(headData))
                                {
                                    client.Headers.Add(key, headData);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                client.Headers.Add("Content-Type", contentType);
                client.Headers.Add("ContentLength", bytes.Length.ToString(CultureInfo.InvariantCulture));

                // Async mode returns an empty string at once. The response reaches the caller only
                // through the callback, if one was given.
                if (isAsync)
                {
                    if (callBackUploadDataCompleted != null)
                        client.UploadDataCompleted += callBackUploadDataCompleted;
                    client.UploadDataAsync(new Uri(url), "POST", bytes);
                    return "";
                }
                var resultBytes = client.UploadData(new Uri(url), "POST", bytes);
                // The body and the response are in the encoding argument, UTF-8 when none is given.
                result = client.Encoding.GetString(resultBytes);

                Console.WriteLine("http result:" + result);
                return result;
            }
            catch (Exception e)
            {
                Logger.LogError("http post failed!", url, e);
                throw;
            }
        }
    }
}
