using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// The signed-in user, kept in Config.UserFile between sessions. The filter choices are stored as combo
    /// index + 1, so 0 means never chosen.
    /// </summary>
    public class User
    {
        public string UID { get; set; }
        public string TeamCode { get; set; }
        public bool IsLogining { get; set; }
        public string DrawingLocation { get; set; }
        public int LastFilterTime { get; set; }
        public int LastFilterStatus { get; set; }

        /// <summary>
        /// From the token answer of a confirmed login to a signed-in user: the SaaS id gives the uid, and the
        /// team is the one last enrolled in, else the first. A refused step throws with the service's message.
        /// </summary>
        public static User ReadUserInfo(string loginResult)
        {
            var saasUser = Read<JObject>(loginResult);
            var uid = Read<string>(Api.GetUIDBySaaSID(saasUser.Value<int>("id")));
            var teams = Read<List<Team>>(Api.QueryUserTeams(uid));
            if (teams == null || teams.Count == 0)
                throw new Exception("该用户没有加入任何团队！");
            var team = teams.Find(t => t.IsLastEnroll == 1) ?? teams[0];
            return new User { UID = uid, TeamCode = team.Code, IsLogining = true };
        }

        private static T Read<T>(string response)
        {
            var result = JsonConvert.DeserializeObject<NestResponseResult<T>>(response);
            if (!result.Success)
                throw new Exception(result.Msg);
            return result.Data;
        }
    }
}
