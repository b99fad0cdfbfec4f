/*
 * Abstract base for the nodes of the job and drawing tree. It holds the shared ID, parent link,
 * name and type, and declares the operations each node kind implements, such as Drawing's
 * server-backed Delete and Rename.
 */
using System;
using System.Text.Json.Serialization;

namespace LanvaRix.CAD.Model
{
    public abstract class NestData
    {
        [JsonIgnore]
        public int ID { get; set; }
        [JsonIgnore]
        public int ParentID { get; set; }
        [JsonIgnore]
        public string Name { get; set; }
        [JsonIgnore]
        public int Type { get; set; }


        public NestData(int ID, int ParentID, String Name, int Type) {
            this.ID = ID;
            this.Name = Name;
            this.Type = Type;
            this.ParentID = ParentID;
        }

        /// <summary>
        /// Server processing states. Drawing.GetHandleStatus falls back to UnHandle when no status
        /// can be fetched.
        /// </summary>
        public enum HandleStatus
        {
            UnHandle = 0,
            Handling = 1,
            Handled = 2,
            Deleted = 3,
            NotFound = -1
        }


        /// <summary>
        /// Change kinds. NestViewModelTree.Refresh routes New, Delete, Rename and Remove, where
        /// Remove means a job moved to another parent.
        /// </summary>
        public enum Operation
        {
            New = 0,
            Rename = 1,
            Delete = 2,
            Load=3,
            Upload=4,
            CloseUpload=5,
            BeforeRename=6,
            LoadReadOnly=7,
            BlockUpload = 8,
            BeforeBlockUpload = 9,
            Remove=10
        }
        /// <summary>
        /// new 一个 job or drawing 不会与后台交互
        /// </summary>
        public abstract bool New(out string message);
        public abstract bool Save();
        /// <summary>
        /// 从后台删除job or drawing
        /// </summary>
        public abstract bool Delete(out string message);
        /// <summary>
        /// 本机重命名后修改检查目录
        /// </summary>
        /// <returns></returns>
        public abstract bool Modify();
        public abstract bool Load(int action);
        /// <summary>
        /// 云端的save接口
        /// </summary>
        public abstract void Save(string name);
        public abstract bool Rename(string name,out string message);
        /// <summary>
        /// Drawing's implementation also caches the result in its HandleStatus property.
        /// </summary>
        public abstract int GetHandleStatus();
    }
}
