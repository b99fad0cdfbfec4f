/*
 * Keeps the local record of drawings as a process-wide list that is loaded once from drawings.json
 * in the cache folder. After each change, the whole list is written back to that file. The static
 * constructor sets the file path, builds the single instance and fills the list through Ready,
 * which first creates the cache folders and an empty file if needed. Lookups scan the list in
 * order by guid or by local path. Update, Delete, Add and AddAll change the in-memory list and
 * then call WriteAndRead, which returns whether the write succeeded. Every member shares the same
 * static list, and Drawings hands it out directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Utils;
using Newtonsoft.Json;
using System.Linq;

namespace LanvaRix.CAD
{
    public class DrawingJsonManager
    {
        private static DrawingJsonManager _drawingJsonManager;
        private static List<Drawing> _drawings;
        private static string DrawingsJsonPath;

        private DrawingJsonManager()
        {
        }

        static DrawingJsonManager()
        {
            // The path must be set before Ready runs, because Ready and LoadAll both read it.
            DrawingsJsonPath = Path.Combine(Config.CacheDir, Config.JsonFile);
            _drawingJsonManager = new DrawingJsonManager();
            _drawings = _drawingJsonManager.Ready();
        }

        public static DrawingJsonManager Default
        {
            get { return _drawingJsonManager; }
        }

        public List<Drawing> Drawings
        {
            get
            {
                return _drawings;
            }
        }

        private List<Drawing> Ready()
        {
            try
            {
                // File.Exists returns false for a folder, so CreateDirectory runs on each start;
                // it leaves an existing folder as it is.
                if (!File.Exists(Config.CacheDir))
                {
                    Directory.CreateDirectory(Config.CacheDir);
                }
                if (!File.Exists(Config.LocalCacheDir))
                {
                    Directory.CreateDirectory(Config.LocalCacheDir);
                }
                if (!File.Exists(Config.RemoteCacheDir))
                {
                    Directory.CreateDirectory(Config.RemoteCacheDir);
                }

                if (!File.Exists(DrawingsJsonPath))
                {
                    // An empty file is created and closed at once, so LoadAll finds no text and
                    // returns an empty list.
                    File.Create(DrawingsJsonPath).Close();
                }

                return LoadAll();
            }
            catch (Exception e)
            {
                Logger.LogError("", "", e);
            }
            // Any error while preparing folders or loading leaves the store starting empty.
            return new List<Drawing>();
        }

        private List<Drawing> LoadAll()
        {
            List<Drawing> drawings = new List<Drawing>();
            if (File.Exists(DrawingsJsonPath))
            {
                StreamReader sr = new StreamReader(DrawingsJsonPath, Encoding.Default);
                try
                {
                    String line;
                    StringBuilder sb = new StringBuilder();
                    // Lines are joined without separators, which JSON parsing does not need.
                    while ((line = sr.ReadLine()) != null)
                    {
                        sb.Append(line);
                    }

                    var json = sb.ToString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        // A parse error is logged and leaves the empty list; the unreadable file is
                        // copied aside first, so the next write does not lose its records.
                        drawings = JsonConvert.DeserializeObject<List<Drawing>>(json);
                    }

                }
                catch (Exception e)
                {
                    Logger.LogError("", "", e);
                    // The copy is named with a timestamp pattern, as in
                    // drawings.json.yyyyMMddHHmmss.bak, and overwrites a copy of the same name.
                    File.Copy(DrawingsJsonPath, string.Format("{0}.{1:yyyyMMddHHmmss}.bak", DrawingsJsonPath, DateTime.Now), true);
                }
                finally
                {
                    sr.Close();
                }
            }
            return drawings;
        }

        public Drawing FindByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return null;

            foreach (var drawing in _drawings)
            {
                // A match on either Guid or TempGuid counts, so a record can also be found by its
                // TempGuid.
                if (drawing.Guid == guid || drawing.TempGuid == guid)
                {
                    return drawing;
                }
            }

            return null;
        }

        /// <summary>
        /// 根据本地路径查找
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Drawing FindByPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            foreach (var drawing in _drawings)
            {
                // The comparison is an exact, case-sensitive string match, so paths that differ
                // only in case or separators do not match.
                if (drawing.LocalFilePath == path)
                {
                    return drawing;
                }
            }

            return null;
        }

        /// <summary>
        /// 修改字段
        /// </summary>
        /// <param name="drawing"></param>
        /// <returns></returns>
        public bool Update(Drawing drawing)
        {

            // AnyGuid supplies the lookup key. If nothing matches, oldDrawing is null, IndexOf
            // returns -1, and the drawing is appended instead of replaced.
            Drawing oldDrawing = FindByGuid(drawing.AnyGuid);
            var indext = _drawings.IndexOf(oldDrawing);
            if (indext >= 0)
            {
                _drawings[indext] = drawing;
            }
            else
            {
                _drawings.Add(drawing);
            }

            return WriteAndRead();
        }

        /// <summary>
        /// 删除字段
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public bool Delete(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return false;
            // When no record matches, Remove changes nothing, but the file is still rewritten.
            _drawings.Remove(FindByGuid(guid));
            return WriteAndRead();
        }

        /// <summary>
        /// 添加字段
        /// </summary>
        /// <param name="drawing"></param>
        /// <returns></returns>
        public bool Add(Drawing drawing)
        {
            // A drawing without a TempGuid is refused and false is returned.
            if (string.IsNullOrEmpty(drawing.TempGuid))
                return false;

            foreach (var p in _drawings)
            {
                // Only existing records with both TempGuid and Guid set are compared, and a match
                // on either id rejects the new drawing. Records missing either id never block an
                // add.
                if (!string.IsNullOrEmpty(p.TempGuid) && !string.IsNullOrEmpty(p.Guid) && (p.TempGuid == drawing.TempGuid || p.Guid == drawing.Guid))
                {
                    return false;
                }
            }

            _drawings.Add(drawing);
            return WriteAndRead();
        }

        /// <summary>
        /// 同步本地
        /// </summary>
        /// <param name="drawings"></param>
        /// <returns></returns>
        public bool AddAll(List<Drawing> drawings)
        {
            if (drawings == null || !(drawings.Count > 0))
                return false;
            foreach (var drawing in drawings)
            {
                // A record with the same Guid is removed, and the incoming drawing is appended at
                // the end, carrying over the old record's LocalFilePath.
                if (HaseSame(drawing))
                {
                    var exp = FindByGuid(drawing.Guid);
                    _drawings.RemoveAt(_drawings.IndexOf(exp));
                    drawing.LocalFilePath = exp.LocalFilePath;
                    _drawings.Add(drawing);
                    continue;
                }
                else
                    _drawings.Add(drawing);
            }

            return WriteAndRead();
        }

        private bool HaseSame(Drawing drawing)
        {
            foreach (var d in _drawings)
            {
                if (d.Guid == drawing.Guid)
                    return true;
            }

            return false;
        }

        private bool WriteAndRead()
        {
            var writeR = Write();
            LoadAll();
            return writeR;
        }

        private bool Write()
        {
            lock (this)
            {
                // Passing false truncates and rewrites the file rather than appending to it.
                StreamWriter sw = new StreamWriter(DrawingsJsonPath, false, Encoding.GetEncoding("UTF-8"));
                try
                {
                    using (var stringReader = new StringReader(JsonConvert.SerializeObject(_drawings)))
                    {
                        using (var jsonReader = new JsonTextReader(stringReader))
                        {
                            // The serialized list is parsed back into a Json.NET token, and
                            // writing that token uses its ToString, which produces indented JSON.
                            var val = new JsonSerializer().Deserialize(jsonReader);
                            sw.Write(val);
                            sw.Flush();
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Add drawing to json failed!", "", e);
                    return false;
                }
                finally
                {
                    sw.Close();
                }
            }
        }
    }
}
