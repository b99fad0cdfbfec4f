/*
 * Wraps each server call the plugin makes in a static method that builds a request and returns the
 * raw response text. Most methods target Config.LanvaRixApiUrl through a LanvaRixRequest created
 * with UserManager.Default.CurrentUser, fill PostData with a JsonData body and call Post. The two
 * upload methods instead pass files to MultipartUpload or UploadDrawingFile and report through the
 * optional progress and completion handlers. Login and team lookups go to the Emart and SaaS
 * servers through HttpUtil, with their values placed in the URL rather than a body. No method
 * parses its response, so callers decode the returned text themselves.
 */
using LanvaRix.CAD.Model;
using ThirdParty.Json.LitJson;
using LanvaRix.CAD.Utils;
using System;
using System.Collections.Generic;
using System.Net;

namespace LanvaRix.CAD
{

    public class Api
    {
        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <returns></returns>
        public static string ReadJobs(string searchString, string time, int status)
        {
            var req = new LanvaRixRequest(string.Format("{0}/job/list", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["method"] = "filter";
            json["searchString"] = searchString;

            // filterJson collects zero, one or two filter entries, each with a region and a name;
            // calling Add on it makes it a JSON array.
            var filterJson = new JsonData();
            if (!string.IsNullOrEmpty(time))
            {//为空不查询
                var jd = new JsonData();
                jd["region"] = "create_at";
                jd["name"] = time;
                filterJson.Add(jd);
            }
            // Only 0 and 1 become a status filter, and any other value, such as 2, leaves status
            // unfiltered. With time "" and status 2, no entry is added at all.
            if (status==0 || status==1)
            {//==2查询全部
                var jd = new JsonData();
                jd["region"] = "status";
                jd["name"] = status;
                filterJson.Add(jd);
            }
            // filterInfo is attached only when filterJson serializes to a non-empty string.
            if(!string.IsNullOrEmpty(filterJson.ToJson()))
            {
                json["filterInfo"] = filterJson;
            }

            req.PostData = json;

            return req.Post();
        }
        /// <summary>
        /// 获取图纸详情
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static string ReadDrawingDetail(string guid)
        {
            var req = new LanvaRixRequest(string.Format("{0}/drawing/detail", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);

            JsonData json = new JsonData();
            json["guid"] = guid;
            req.PostData = json;
            return req.Post();
        }
        /// <summary>
        /// 获取订单下图纸列表
        /// </summary>
        /// <returns></returns>
        public static string ReadJobDrawings(int jobId)
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/list", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            // job_id is sent as a string, so 42 becomes "42".
            json["job_id"] = Convert.ToString(jobId);
            request.PostData = json;
            return request.Post();
        }

        /// <summary>
        /// 获取私有图纸库列表
        /// </summary>
        /// <returns></returns>
        public static string ReadDrawingLibs(string uid, string orgCode)
        {
            // Asks for the directory list of type DrawingLibrary with an empty searchString; uid
            // and orgCode are not placed in the body.
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/dir/list", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["type"] = "DrawingLibrary";
            json["searchString"] = "";
            request.PostData = json;
            return request.Post();
        }

        /// <summary>
        /// 获取图纸库下图纸列表
        /// </summary>
        /// <param name="libId"></param>
        /// <param name="uid"></param>
        /// <param name="orgCode"></param>
        /// <returns></returns>
        public static string ReadLibDrawings(int libId, string uid, string orgCode)
        {
            // Lists the drawings in one library directory, found by dir_id, on one page of up to 1000.
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/library/list", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["pageNum"] = 1;
            json["pageSize"] = 1000;
            json["dir_id"] = libId;
            request.PostData = json;
            return request.Post();
        }



        /// <summary>
        /// 上传图纸
        /// </summary>
        /// <param name="filePath"></param>
        public static void UploadDrawing(string filePath, string thumbPath, string fileName, Drawing drawing,
            System.Net.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = null, System.Net.UploadFileCompletedEventHandler uploadFileCompletedEventHandler = null,
            string hash = "")
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/upload", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            // The id sent is Guid if set, else TempGuid, else an empty string; a drawing with only
            // TempGuid "t1" is uploaded under "t1".
            var guid = !string.IsNullOrEmpty(drawing.Guid) ? drawing.Guid : (!string.IsNullOrEmpty(drawing.TempGuid) ? drawing.TempGuid : "");
            JsonData attachFile = new JsonData();
            attachFile["guid"] = guid;
            attachFile["job_id"] = drawing.JobID;
            attachFile["hash"] = hash;
            JsonData json = new JsonData();
            // The metadata is keyed by fileName, so the body maps that name to an object holding
            // guid, job_id and hash.
            json[fileName] = attachFile;
            request.MultipartUpload(filePath, thumbPath, json, uploadProgressChangedEventHandler, uploadFileCompletedEventHandler);
        }

        /// <summary>
        /// 编辑云图纸
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="thumbPath"></param>
        /// <param name="drawing"></param>
        /// <param name="uploadProgressChangedEventHandler"></param>
        /// <param name="uploadFileCompletedEventHandler"></param>
        /// <param name="hash"></param>
        public static void ModifyDrawingFile(string filePath, string thumbPath, Drawing drawing,
            System.Net.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = null, System.Net.UploadFileCompletedEventHandler uploadFileCompletedEventHandler = null,
            string hash = "")
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/update_file", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            // Uses the same Guid-then-TempGuid choice as UploadDrawing, then sends the file,
            // thumbnail and hash through UploadDrawingFile.
            var guid = !string.IsNullOrEmpty(drawing.Guid) ? drawing.Guid : (!string.IsNullOrEmpty(drawing.TempGuid) ? drawing.TempGuid : "");
            request.UploadDrawingFile(filePath,thumbPath, guid, uploadProgressChangedEventHandler, uploadFileCompletedEventHandler,hash);
        }

        /// <summary>
        /// 批量更新、删除图纸
        /// </summary>
        /// <param name="drawings"></param>
        /// <returns></returns>
        public static string UpDateDrawings(List<Drawing> drawings, bool IsDelete = false,string Name="")
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/update", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            foreach (var drawing in drawings)
            {
                // Each drawing adds one array element holding its guid. drawing_name is set only
                // when Name is non-empty, and its value then comes from drawing.Name, not from
                // Name. is_delete 1 is set only when IsDelete is true.
                var data = new JsonData();
                data["guid"] = drawing.Guid;
                if (!string.IsNullOrEmpty(Name))
                    data["drawing_name"] = drawing.Name;
                if (IsDelete)
                    data["is_delete"] = 1;
                json.Add(data);
            }
            request.PostData = json;
            return request.Post();
        }


        /// <summary>
        /// 删除/修改订单
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public static string UpdateJob(Job job, bool isDelete)
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/job/update", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["id"] = job.ID;
            // is_delete is sent only for a deletion. title and parent_id go with every call, so a
            // delete also resends the job's current name and parent.
            if (isDelete)
                json["is_delete"] = 1;
            json["title"] = job.Name;
            json["parent_id"] = job.ParentID;
            request.PostData = json;
            return request.Post();
        }

        /// <summary>
        /// 添加订单
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public static string AddJob(Job job)
        {

            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/job/add", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["parent_id"] = job.ParentID;
            json["title"] = job.Name;
            // customer_id is always sent as 0.
            json["customer_id"] = 0;
            json["type"] = job.Type;
            request.PostData = json;
            return request.Post();
        }

        /// <summary>
        /// 获取登录请求
        /// </summary>
        /// <returns></returns>
        public static string LoginRequest()
        {
            // Each call puts a new Guid in the last path segment, as in
            // {EmartServerUrl}/emartApi/login/LanvaRixPlugin/1.0/Login/<new guid>, and posts an
            // empty body.
            return Utils.HttpUtil.Post(string.Format("{0}/emartApi/login/{1}/{2}/{3}/{4}", Config.EmartServerUrl, "LanvaRixPlugin", "1.0", "Login", Guid.NewGuid().ToString()), "");
        }

        /// <summary>
        /// 查询结果
        /// </summary>
        /// <param name="reqID"></param>
        /// <returns></returns>
        public static string QueryLoginResult(int reqID)
        {
            var res = Utils.HttpUtil.Get(string.Format("{0}/login.aspx?ReqID={1}&action=queryLoginResult", Config.EmartServerUrl, reqID));
            // A null or empty first answer is returned as is, without the second request.
            // Otherwise that answer becomes the last path segment of the token request.
            if (string.IsNullOrEmpty(res))
                return res;
            return Utils.HttpUtil.Get(string.Format("{0}/emartApi/user/token/{1}", Config.EmartServerUrl, res));
        }

        /// <summary>
        /// 查询该用户所有组织架构
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static string QueryUserTeams(string uid)
        {
            // uid is placed in the UnionID query parameter by string.Format, without URL encoding.
            return Utils.HttpUtil.Get(string.Format("{0}/svc/team.aspx?action=QueryUserInfo&UnionID={1}", Config.SaaSServerUrl, uid));
        }

        public static string GetDrawingStatus(string guid)
        {
            // Posts the guid to drawing/status and returns the reply text unchanged.
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/drawing/status", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["guid"] = guid;
            request.PostData = json;
            return request.Post();
        }

        public static string GetUIDBySaaSID(int saasId)
        {
            LanvaRixRequest request = new LanvaRixRequest(string.Format("{0}/user/auth/id2uid", Config.LanvaRixApiUrl), UserManager.Default.CurrentUser);
            JsonData json = new JsonData();
            json["appID"] = Config.AppId;
            json["userID"] = saasId;
            request.PostData = json;
            // Unlike the other calls, this one is sent with PostNoHeader; the body carries
            // Config.AppId and the numeric SaaS user id.
            return request.PostNoHeader();
        }
    }

}
