using System;
using System.IO;


namespace LanvaRix.CAD.Utils
{
    class XmlUtil
    {
        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="content">写入内容</param>
        /// <param name="filePath">写入路径</param>
        public static void Write(string content, string filePath)
        {
            StreamWriter sw = null;
            try
            {
                DrawingJsonManager dwm = DrawingJsonManager.Default;

                //如果没有文件，则创建一个
                if (!File.Exists(filePath))
                {
                    //File.Create产生返回一个FileStream对象。
                    //这时候这个fileStream对象已经打开，一定要关闭它，再使用：
                    File.Create(filePath).Close();
                }

                // StreamWriter on a path overwrites the whole file. WriteLine adds a line break,
                // so Read returns the content plus a trailing newline.
                sw = new StreamWriter(filePath);
                sw.WriteLine(content);
            }
            catch (Exception ee)
            {
                throw ee;
            }
            finally
            {
                // The writer is closed even when the write throws, so the file is not left locked.
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="filePath">文件所在路径</param>
        /// <returns>文件内容</returns>
        public static string Read(string filePath)
        {
            // A missing file reads as an empty string instead of throwing.
            if (!File.Exists(filePath))
                return "";
            StreamReader sr = null;
            try
            {
                // StreamReader detects a byte order mark and otherwise reads UTF-8, which matches
                // StreamWriter's default.
                sr = new StreamReader(filePath);
                return sr.ReadToEnd();
            }
            catch (Exception ee)
            {
                throw ee;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
            }
        }
    }
}
