/*
 * Works out where one drawing's files live on disk, and fetches or reuses the drawing file. All
 * paths hang off Location, which is either the user's chosen drawing folder or a Cache folder
 * under the configured cache directory. Under it sit a per-drawing cache folder, a hidden Remote
 * folder for the downloaded copy, a hidden Temp folder used when the cache copy is busy, and a
 * folder beside the active document for wblock output. The path getters check their results with
 * EnsureWithin and create missing directories, so reading a property touches the disk.
 * AvailableFile ties these together: it downloads when the remote copy is missing or its MD5
 * differs from the drawing's hash, then copies the result into the cache or temp folder.
 */
using ObroNex.utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace LanvaRix.CAD.Model
{
    public class DrawingFile
    {
        private Drawing _drawing;

        public DrawingFile(Drawing drawing){

            _drawing = drawing;
        }

        /// <summary>
        /// 缓存目录
        /// </summary>
        public string CachePath
        {
            get
            {
                // ParentFullPath is appended directly after Location with no separator added. The
                // folder name joins Name and AnyGuid, so drawings with the same name get separate
                // folders.
                string path = EnsureWithin(Location, string.Format("{0}{1}\\{2}_{3}", Location, _drawing.ParentFullPath, _drawing.Name, _drawing.AnyGuid));
                string file = EnsureWithin(path, Path.Combine(path, string.Format("{0}{1}", _drawing.Name, _drawing.Extension)));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return file;

            }
        }

        /// <summary>
        /// 缩略图目录
        /// </summary>
        public string ThumbPath
        {
            get
            {
                string path = EnsureWithin(Location, string.Format("{0}{1}\\{2}_{3}", Location, _drawing.ParentFullPath, _drawing.Name, _drawing.AnyGuid));
                // Uses the same folder as CachePath; the timestamp makes the file name differ
                // between calls made at different times, so older thumbnails are kept.
                string file = EnsureWithin(path, Path.Combine(path, string.Format("{0}_{1}{2}", _drawing.Name, TimeUtil.GetTimeStamp(), ".png")));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return file;

            }
        }

        /// <summary>
        /// 存储位置 
        /// </summary>
        public string Location
        {
            get
            {
                string location = UserManager.Default.CurrentUser.DrawingLocation;

                // When the user has no setting (null or empty), drawings are stored under "Cache"
                // inside Config.CacheDir.
                return string.IsNullOrEmpty(location) ? string.Format("{0}\\Cache", Config.CacheDir) : location;

            }
        }

        public string ParentFullPath { get { return _drawing.ParentFullPath; } }

        /// <summary>
        /// 远程路径
        /// </summary>
        public string RemotePath
        {
            get
            {
                string path = string.Format("{0}\\Remote", Location);
                if (!Directory.Exists(path))
                {
                    // The folder is hidden only when it is first created; a folder that already
                    // exists keeps its current attributes.
                    Directory.CreateDirectory(path);
                    FileUtil.HideDir(path);
                }

                string temp = EnsureWithin(path, string.Format("{0}\\{1}_{2}", path, _drawing.Name, _drawing.AnyGuid));
                string file = EnsureWithin(temp, Path.Combine(temp, string.Format("{0}{1}", _drawing.Name, _drawing.Extension)));
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return file;

            }
        }

        /// <summary>
        /// 临时文件
        /// </summary>
        public string TempPath
        {
            get
            {
                string path = string.Format("{0}\\Temp", Location);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    FileUtil.HideDir(path);
                }

                // Temp folders are keyed by AnyGuid alone, without the drawing name.
                string temp = EnsureWithin(path, string.Format("{0}\\{1}", path, _drawing.AnyGuid));
                string file = EnsureWithin(temp, Path.Combine(temp, string.Format("{0}{1}", _drawing.Name, _drawing.Extension)));
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return file;

            }
        }


        /// <summary>
        /// wblock路径
        /// </summary>
        public string WblockDir
        {
            get
            {
                // Replace removes every occurrence of the Location text, which gives the wblock
                // folder relative to Location when the active document lies under it.
                return GetWblockFromMdiActiveDocumentName().Replace(Location, "");
            }
        }


        /// <summary>
        /// wblock路径
        /// </summary>
        public string WblockPath
        {
            get
            {
                string wblock = GetWblockFromMdiActiveDocumentName();
                // A non-empty wblock already ends with a backslash, so the folder name is appended
                // directly. When wblock is empty, EnsureWithin checks against the current
                // directory, and the folder is created relative to it.
                string temp = EnsureWithin(wblock, string.Format("{0}{1}_{2}", wblock, _drawing.Name, _drawing.AnyGuid));
                string file = EnsureWithin(temp, Path.Combine(temp, string.Format("{0}{1}", _drawing.Name, _drawing.Extension)));
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return file;

            }
        }

        /// <summary>
        /// Returns the path exactly as given, not the normalised full path. Any path that resolves
        /// outside baseDir, including through "..", throws instead.
        /// </summary>
        private static string EnsureWithin(string baseDir, string path)
        {
            // A trailing backslash is added so that a sibling such as "Cache2" does not pass as
            // being inside "Cache".
            // Both sides are compared with backslashes, as the paths here are built with them and Path.Combine
            // adds the platform's own separator.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).Replace('/', '\\').TrimEnd('\\') + "\\";
            string full = Path.GetFullPath(path).Replace('/', '\\');
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(string.Format("Path is outside of {0}", root));
            }
            return path;
        }

        private string GetWblockFromMdiActiveDocumentName() {

            string filename = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name;

            // For example, "D:\Jobs\A\part.dwg" splits into four nodes; the loop keeps the first
            // two, giving "D:\Jobs\", the folder two levels above the file. Names with one or two
            // nodes give an empty string.
            var nodes = filename.Split('\\');

            string wblock = "";
            if (nodes.Length > 1)
            {
                for (int i = 0; i < nodes.Length - 2; i++)
                {
                    wblock += nodes[i] + "\\";
                }
            }

            return wblock;
        }

        /// <summary>
        /// The handlers are attached before the download starts, so the first events are not
        /// missed. The client is released once the file is written.
        /// </summary>
        public void DownLoadAsync(AsyncCompletedEventHandler downloadCompleted = null, DownloadProgressChangedEventHandler downloadChanged = null)
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFileCompleted += downloadCompleted;
            // Handlers run in the order they were added, so the caller's completion handler runs
            // before the client is disposed. Adding a null handler has no effect.
            webClient.DownloadFileCompleted += (sender, e) => webClient.Dispose();
            webClient.DownloadProgressChanged += downloadChanged;
            // Reading RemotePath here creates the Remote folders before the download writes into
            // them.
            webClient.DownloadFileAsync(new Uri(_drawing.FileUrl), RemotePath);
        }

        public void DownLoad(string url)
        {
            using (WebClient webClient = new WebClient())
            {
                // Blocks until the file is written to RemotePath; any network or write error
                // reaches the caller.
                webClient.DownloadFile(new Uri(url), RemotePath);
            }

        }

        public string Copy(string orginFile, string targetFile)
        {
            // Without the overwrite flag, File.Copy throws if targetFile already exists, which is
            // why AvailableFile deletes an old cache or temp file before copying.
            File.Copy(orginFile, targetFile);
            return targetFile;
        }

        public string Md5(string File)
        {
            return FileUtil.MD5(File);
        }

        public bool DeleteCacheFile()
        {
            // Rebuilds the same folder that CachePath and ThumbPath use, so any thumbnails stored
            // there are deleted along with the cached drawing.
            string dir = EnsureWithin(Location, string.Format("{0}{1}\\{2}_{3}", Location, _drawing.ParentFullPath, _drawing.Name, _drawing.AnyGuid));
            return DeleteDirAndFile(dir);
        }
        public bool DeleteRemoteFile()
        {
            string dir = EnsureWithin(string.Format("{0}\\Remote", Location), string.Format("{0}\\Remote\\{1}_{2}", Location, _drawing.Name, _drawing.AnyGuid));

            return DeleteDirAndFile(dir);

        }

        public bool DeleteTempFile()
        {
            string dir = EnsureWithin(string.Format("{0}\\Temp", Location), string.Format("{0}\\Temp\\{1}", Location, _drawing.AnyGuid));
            return DeleteDirAndFile(dir);
        }

        /// <summary>
        /// Returns false when the folder is absent. Only the folder's top-level files are deleted,
        /// and Directory.Delete is not recursive, so a folder that still holds a subfolder makes
        /// this throw IOException.
        /// </summary>
        private bool DeleteDirAndFile(string dir)
        {
            if (!Directory.Exists(dir)) return false;

            var paths = Directory.GetFiles(dir);
            if (paths.Length != 0)
            {
                foreach (var path in paths)
                {
                    File.Delete(path);
                }
            }
            Directory.Delete(dir);

            return true;
        }


        public string AvailableFile()
        {
            // A drawing with no Guid that has a cache copy but no downloaded copy is used straight
            // from the cache, with no download.
            if (!File.Exists(RemotePath) && File.Exists(CachePath) && string.IsNullOrEmpty(_drawing.Guid))
            {
                return CachePath;
            }

            // Downloads when there is no remote copy, or when a hash is known and the remote
            // copy's MD5 differs from it. A drawing without a hash keeps whatever remote copy
            // already exists.
            if (!File.Exists(RemotePath) || (!String.IsNullOrEmpty(_drawing.Hash) && Md5(RemotePath) != _drawing.Hash))
            {
                if (File.Exists(RemotePath))
                {
                    File.Delete(RemotePath);
                }

                DownLoad(_drawing.FileUrl);

                if (!File.Exists(CachePath))
                {
                    return Copy(RemotePath, CachePath);
                }
                else
                {
                    // FileUtil.IsUsed guards the delete: a cache file that is in use is left
                    // alone, and the fresh copy goes to TempPath instead.
                    if (!FileUtil.IsUsed(CachePath))
                    {
                        File.Delete(CachePath);
                        return Copy(RemotePath, CachePath);
                    }
                    else
                    {
                        if (!File.Exists(TempPath))
                        {
                            return Copy(RemotePath, TempPath);
                        }
                        else
                        {

                            // When both the cache copy and the temp copy are in use, nothing is
                            // copied and control falls through to the checks below.
                            if (!FileUtil.IsUsed(TempPath))
                            {
                                File.Delete(TempPath);
                                return Copy(RemotePath, TempPath);
                            }

                        }

                    }
                }
            }

            // Reached when no download was needed or no copy could be made. The drawing's own
            // local file takes priority over the cache copy, and an empty string means no usable
            // file was found.
            if (File.Exists(_drawing.LocalFilePath))
            {
                return _drawing.LocalFilePath;
            }
            else if (File.Exists(CachePath))
            {
                return CachePath;
            }
            else
                return string.Empty;

        }
    }
}
