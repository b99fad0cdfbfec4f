using System;

namespace LanvaRix.CAD
{
    public class Config
    {
        /// <summary>
        /// Static fields are set at type initialization in declaration order, so AppData must stay
        /// above CacheDir and CacheDir above the paths built from it.
        /// </summary>
        public static string AppData = string.Format("{0}\\Zenrotor\\LanvaRix", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

        /// <summary>
        ///缓存根目录 
        /// </summary>
        public static string CacheDir = string.Format("{0}\\Plugin\\AutoCAD", AppData);

        /// <summary>
        /// 远程文件存放目录
        /// </summary>
        public static string RemoteCacheDir = string.Format("{0}\\Remote", CacheDir);

        /// <summary>
        /// 本地文件存放目录
        /// </summary>
        public static string LocalCacheDir = string.Format("{0}\\Cache", CacheDir);

        /// <summary>
        /// 登录状态记录文件
        /// </summary>
        public static string UserFile = string.Format("{0}\\user.xml", CacheDir);

        /// <summary>
        /// This is only a file name. DrawingJsonManager joins it with CacheDir.
        /// </summary>
        public static string JsonFile = "drawings.json";


        /// <summary>
        /// Each server address may be set by an environment variable, so that runs and tests reach this machine.
        /// </summary>
        public static string EmartServerUrl = Environment.GetEnvironmentVariable("LANVARIX_EMART_URL") ?? "https://emart.example";
        public static string SaaSServerUrl = Environment.GetEnvironmentVariable("LANVARIX_SAAS_URL") ?? "https://saas.example";
        public static string LanvaRixApiUrl = Environment.GetEnvironmentVariable("LANVARIX_API_URL") ?? "https://lanvarix.example/api";

        /// <summary>
        /// Sent as appID by GetUIDBySaaSID.
        /// </summary>
        public static readonly string AppId = "YOUR_APP_ID";
        public static readonly string Secret = "YOUR_APP_SECRET";
        public static readonly string WSUrl = Environment.GetEnvironmentVariable("LANVARIX_WS_URL") ?? "ws://pulsar-ws.example/ws/v2/consumer/non-persistent/prod/lanvarix";
    }

}
