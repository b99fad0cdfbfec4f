/*
 * Represents one CAD drawing both as a JSON record exchanged with the server and as a node in the
 * job tree. Static helpers call Api, unwrap a NestResponseResult and return null when the request
 * fails or throws, so callers treat null as no data. The server identity is Guid: without it the
 * drawing counts as local only, and AnyGuid falls back to TempGuid so unsaved drawings can still
 * be matched. Rename and Delete both go through UpdateDrawing, while CurrentDrawing and HasLoaded
 * query the running AutoCAD session through COM interop.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;
using LanvaRix.CAD.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace LanvaRix.CAD.Model
{
    public class Drawing:NestData
    {
        private string parentFullPath = "";
        /// <summary>
        /// JobID is taken from ParentID because a drawing's parent in the tree is its job. Type
        /// defaults to 3, the value that FindChainChildVms treats as a leaf.
        /// </summary>
        public Drawing(int ID, int ParentID, String Name, int Type = 3, String Extension = ".dwg")
            : base(ID, ParentID, Name, Type)
        {
            this.ID = ID;
            this.ParentID = ParentID;
            this.JobID = ParentID;
            this.Name = Name;
            this.Type = Type;
            this.Extension = Extension;
        }
        /// <summary>
        /// This Name hides NestData.Name, so the object carries two names. The base constructor
        /// sets the base one and this constructor sets this one; New copies the base value across,
        /// and Rename changes only this one.
        /// </summary>
        [JsonProperty("drawing_name")]
        public string Name { get; set; }
        [JsonProperty("job_id")]
        public int JobID { get; set; }
        [JsonProperty("file_url")]
        public string FileUrl { get; set; }
        [JsonProperty("thumbnail_url")]
        public string ThumbUrl { get; set; }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("extension")]
        public string Extension { get; set; }
        [JsonProperty("handle_status")]
        public int HandleStatus { get; set; }
        [JsonProperty("temp_guid")]
        public string TempGuid { get; set; }
        [JsonProperty("local_path")]
        public string FilePath { get; set; }
        [JsonIgnore]
        public bool IsLoading { get; set; }
        [JsonIgnore]
        public bool IsUpLoading { get; set; }
        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// An alias of FilePath kept out of JSON, so the path is written only once, under
        /// local_path.
        /// </summary>
        [JsonIgnore]
        public string LocalFilePath { get {
                return FilePath;
            }
            set
            {
                FilePath = value;
            }
        }
        [JsonIgnore]
        public string ParentFullPath { get { return parentFullPath; } set { parentFullPath = value; } }

        /// <summary>
        /// Maps AutoCAD's active document to its Drawing by full path through DrawingJsonManager.
        /// It gives null when no document is active, or when the COM call or the lookup throws,
        /// which is logged.
        /// </summary>
        [JsonIgnore]
        public static Drawing CurrentDrawing
        {
            get
            {
                try
                {
                    AcadApplication acApp = (AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                    AcadDocument doc = acApp.ActiveDocument;
                    if (doc == null) return null;
                    var path = doc.FullName;
                    return DrawingJsonManager.Default.FindByPath(path);
                }
                catch (Exception ex)
                {
                    Logger.LogError("currentDrawing failed!", ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Any save format whose enum name contains DXF, ignoring case, yields .dxf; every other
        /// format yields .dwg.
        /// </summary>
        [JsonIgnore]
        public string DefaultExtension
        {
            get
            {
                var saveFormat = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DefaultFormatForSave;
                return saveFormat.ToString().ToUpper().Contains("DXF") ? ".dxf" : ".dwg";
            }

        }

        /// <summary>
        /// Prefers Guid, then TempGuid, and never returns null. Guid "" with TempGuid "t1" gives
        /// "t1", and both empty gives "". The tree diff uses this value as the drawing key.
        /// </summary>
        [JsonIgnore]
        public string AnyGuid
        {
            get
            {
                var guid = string.IsNullOrEmpty(Guid) ? TempGuid:Guid;
                return string.IsNullOrEmpty(guid) ? "" : guid;
            }
        }
         

        /// <summary>
        /// The check on Extension is case-sensitive: ".dxf" gives Dxf, while ".DXF" or ".dwg" give
        /// Dwg.
        /// </summary>
        [JsonIgnore]
        public DrawingFormat Format
        {
            get
            {
                if (this.Extension.Contains("dxf"))
                {
                    return DrawingFormat.Dxf;
                }
                else
                {
                    return DrawingFormat.Dwg;
                }
            }
        }

        /// <summary>
        /// A TempGuid alone does not count; only a server Guid ends local-only status.
        /// </summary>
        [JsonIgnore]
        public bool IsOnlyLocal
        {
            get
            {

                return string.IsNullOrEmpty(Guid);
            }
        }

        /// <summary>
        /// Returns the drawings from the response's dxf list. It gives null when Success is false
        /// or when the request or parsing throws, and the error is logged rather than rethrown.
        /// </summary>
        public static List<Drawing> GetDrawingsByJobID(int JobID)
        {
            try
            {
                var response = Api.ReadJobDrawings(JobID);
                var repObj = JsonConvert.DeserializeObject<NestResponseResult<DrawingPackage>>(response);
                return repObj.Success? repObj.Data.Drawings:null;
            }
            catch(Exception ex)
            {
                Logger.LogError("Get Job Drawings Failed!","",ex);
            }
            return null;
        }

        public static Drawing GetDrawingDetail(string guid)
        {
            try
            {
                var response = Api.ReadDrawingDetail(guid);
                var repObj = JsonConvert.DeserializeObject<NestResponseResult<Drawing>>(response);
                return repObj.Success ? repObj.Data : null;
            }
            catch (Exception ex)
            {
                Logger.LogError("GetDrawingDetail Failed!", "", ex);
            }
            return null;
        }

        /// <summary>
        /// Requires both a Guid and a TempGuid. A null drawing, or one with only one of them,
        /// counts as not existing.
        /// </summary>
        public static  bool IsExist(Drawing drawing)
        {


            return drawing!=null &&!string.IsNullOrEmpty(drawing.Guid)&& !string.IsNullOrEmpty(drawing.TempGuid);
        }

        /// <summary>
        /// DBMOD is AutoCAD's bitcode of unsaved change kinds in the active database, so any
        /// nonzero value means changes since the last save.
        /// </summary>
        public static bool HasActivateDocumentChanged()
        {
            return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD").ToString())>0;
        }

        /// <summary>
        /// Local-only drawings have nothing on the server to delete, so they succeed at once with
        /// an empty message. Other drawings send a delete through UpdateDrawing.
        /// </summary>
        public override bool Delete(out string message)
        {
            message = string.Empty;
            if (!IsOnlyLocal) return UpdateDrawing(true, out message);
            return true;
        }

        /// <summary>
        /// Without a Guid, it uploads a new file named Name plus Extension; for example, "Plate"
        /// and ".dxf" give "Plate.dxf". With a Guid, it replaces the existing server file. It
        /// returns true without checking any result from Api, and progress and completion arrive
        /// only through the handlers.
        /// </summary>
        public bool Upload(string filePath,string thumbPath,string hash= "",UploadProgressChangedEventHandler  uploadProgressChangedEventHandler=null,UploadFileCompletedEventHandler uploadFileCompletedEventHandler = null)
        {
           
            var dwgName = $"{Name}{Extension}";
                 
             if(string.IsNullOrEmpty(Guid))
            {
                Api.UploadDrawing(filePath, thumbPath, dwgName, this, uploadProgressChangedEventHandler, uploadFileCompletedEventHandler,hash);
            }
            else
            {
                Api.ModifyDrawingFile(filePath, thumbPath, this,uploadProgressChangedEventHandler, uploadFileCompletedEventHandler,hash);
            }
            return true;
        }

        public override bool Modify()
        {
            return true;
        }

        /// <summary>
        /// Makes no server call. It copies the base NestData name into this class's Name and takes
        /// the extension from AutoCAD's default save format.
        /// </summary>
        public override bool New(out string message)
        {
            message = string.Empty;
            Name = ((NestData)this).Name;
            this.Extension =DefaultExtension;
            return true;
        }

        public override  bool Save()
        {
            return true;
        }

        /// <summary>
        /// The name changes locally before the request, so Name stays changed even when
        /// UpdateDrawing returns false.
        /// </summary>
        public override  bool Rename(string name,out string message)
        {
            Name = name;
            return UpdateDrawing(false, out message);
        }

        public override bool Load(int action)
        {
            return true;
        }

        public override void Save(string name)
        {
        }

        /// <summary>
        /// Starts from UnHandle (0) and asks the server only when a Guid exists. The result is also
        /// stored in HandleStatus, which the tree diff compares.
        /// </summary>
        public override int GetHandleStatus()
        {
            int result = (int)NestData.HandleStatus.UnHandle;
            if (!string.IsNullOrEmpty(Guid))
            {
                var response = Api.GetDrawingStatus(Guid);
                var returnResult= JsonConvert.DeserializeObject<NestResponseResult<DrawingStatus>>(response);
                if (returnResult.Success)
                {
                    result = returnResult.Data.Status;
                }
            }
            HandleStatus = result;
            return result;
        }

        /// <summary>
        /// Sends this drawing as a one-item list, with an empty name for a delete. A thrown
        /// exception gives false with its message, and a failure response gives false with an empty
        /// message.
        /// </summary>
        public bool UpdateDrawing(bool IsDelete, out string message)
        {
            message=string.Empty;
            try
            {
                List<Drawing> drawings = new List<Drawing>();
                drawings.Add(this);
                var response = Api.UpDateDrawings(drawings, IsDelete, IsDelete ? "" : Name);
                var repObj = JsonConvert.DeserializeObject<NestResponseResult<object>>(response);
                return repObj.Success;
            }
            catch(Exception ex)
            {
                message=ex.Message;
                return false;
            }
        }
     
        /// <summary>
        /// Runs the converter hidden, without the shell, with the local file and the target path as
        /// quoted arguments, and blocks until it exits. It returns thumbPath whatever the exit
        /// code, and null only when starting the process throws.
        /// </summary>
        public string ConvertToPNG(string thumbPath)
        {
            try
            {
                var exePath = "C:/Program Files/Autodesk/ApplicationPlugins/LanvaRixPlugin.bundle/Application/TortaRen/DxfToPng.exe";

                ProcessStartInfo startInfo = new ProcessStartInfo(exePath, $"\"{LocalFilePath}\" \"{thumbPath}\"");
                using (Process p = new Process())
                {
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    p.StartInfo = startInfo;
                    p.Start();
                    p.WaitForExit();
                    return thumbPath;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("convertToPNG failed!", ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// A drawing already being loaded counts as loaded. Otherwise it needs an open document
        /// whose full name equals LocalFilePath exactly, a case-sensitive comparison.
        /// </summary>
        public bool HasLoaded()
        {
            if (IsLoading) return true;
            AcadApplication acadApp = (AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            int docCount = acadApp.Documents.Count;
            if (docCount > 0)
            {
                for (int i = 0; i < docCount; i++)
                {
                    AcadDocument acDoc = acadApp.Documents.Item(i);
                    if (acDoc.FullName == LocalFilePath) return true;
                }
            }
            return false;
        }
    }
}
