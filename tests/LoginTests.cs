using LanvaRix.CAD;
using LanvaRix.CAD.Model;
using Newtonsoft.Json;
using System.Net;
using Xunit;

namespace LanvaRix.Tests
{
    public class LoginTests
    {
        [Fact]
        public void QrLoginGivesTheUserAndTheSavedUserIsRestored()
        {
            var request = JsonConvert.DeserializeObject<NestResponseResult<string>>(Api.LoginRequest());
            var reqId = int.Parse(request.Data);
            // Before the scan, the login query gives an empty string rather than a user.
            Assert.Equal("", Api.QueryLoginResult(reqId));

            // Opening the QR code's URL stands for the phone's scan.
            new WebClient().DownloadString(string.Format("{0}/wxauth/authurl.aspx?ID={1}", Config.SaaSServerUrl, reqId));
            var user = User.ReadUserInfo(Api.QueryLoginResult(reqId));

            Assert.Equal("U00001001", user.UID);
            Assert.Equal("TEAM02", user.TeamCode);
            Assert.True(user.IsLogining);

            UserManager.Default.CurrentUser = user;
            UserManager.Default.Save();
            // Clearing the current user first means the assertions below prove that Read restored
            // what Save wrote.
            UserManager.Default.CurrentUser = null;
            UserManager.Default.Read();
            Assert.Equal("TEAM02", UserManager.Default.CurrentUser.TeamCode);
            Assert.True(UserManager.Default.CurrentUser.IsLogining);

            // After Logout, Read replaces the user set just before it, so the saved state is the
            // logged-out one: no UID and not logging in.
            UserManager.Default.Logout();
            UserManager.Default.CurrentUser = user;
            UserManager.Default.Read();
            Assert.False(UserManager.Default.CurrentUser.IsLogining);
            Assert.Null(UserManager.Default.CurrentUser.UID);
        }
    }
}
