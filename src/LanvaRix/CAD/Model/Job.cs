using LanvaRix.CAD.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// A folder (Type 0) or an order (Type 1) of the team. The server's keys id, parent_id, title and type feed the
    /// constructor.
    /// </summary>
    public class Job : NestData
    {
        public Job([JsonProperty("id")] int ID, [JsonProperty("parent_id")] int ParentID, [JsonProperty("title")] string Name, int type)
            : base(ID, ParentID, Name, type)
        {
        }

        public string Title { get; set; }
        [JsonIgnore]
        public bool IsExpanded { get; set; }
        [JsonIgnore]
        public bool IsLoaded { get; set; }
        [JsonIgnore]
        public List<Drawing> Drawings { get; set; }

        /// <summary>
        /// An empty list when the request fails or is refused; errMsg then says why.
        /// </summary>
        public static List<Job> GetJobs(string search, string time, int status, out string errMsg)
        {
            JToken data;
            if (Send(() => Api.ReadJobs(search, time, status), out data, out errMsg))
            {
                return data.ToObject<List<Job>>();
            }
            return new List<Job>();
        }

        /// <summary>
        /// Creates the job on the server and takes the id it gives.
        /// </summary>
        public override bool New(out string message)
        {
            JToken data;
            if (!Send(() => Api.AddJob(this), out data, out message)) return false;
            ID = data.ToObject<int>();
            return true;
        }

        public override bool Delete(out string message)
        {
            JToken data;
            return Send(() => Api.UpdateJob(this, true), out data, out message);
        }

        public override bool Rename(string name, out string message)
        {
            JToken data;
            Name = name;
            return Send(() => Api.UpdateJob(this, false), out data, out message);
        }

        public override bool Save()
        {
            return true;
        }

        public override void Save(string name)
        {
        }

        public override bool Modify()
        {
            return true;
        }

        public override bool Load(int action)
        {
            return true;
        }

        /// <summary>
        /// Jobs have no handling status of their own, so they are always open to change.
        /// </summary>
        public override int GetHandleStatus()
        {
            return (int)HandleStatus.UnHandle;
        }

        /// <summary>
        /// Sends the request and reads the service's answer. A request that fails, or an answer that is not
        /// the service's JSON, gives its error text as the message.
        /// </summary>
        private static bool Send(Func<string> request, out JToken data, out string message)
        {
            data = null;
            message = string.Empty;
            string response = null;
            try
            {
                response = request();
                var result = JsonConvert.DeserializeObject<NestResponseResult<JToken>>(response);
                data = result.Data;
                if (!result.Success) message = result.Msg;
                return result.Success;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logger.LogError("job request failed!", response, ex);
                return false;
            }
        }
    }
}
