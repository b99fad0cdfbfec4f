using LanvaRix.CAD.Utils;
using System;
using System.IO;
using System.Xml.Serialization;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// Holds the current user, never null, and keeps it in Config.UserFile as XML.
    /// </summary>
    public class UserManager
    {
        private static readonly UserManager _default = new UserManager();
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(User));
        private User _currentUser = new User();

        private UserManager()
        {
        }

        public static UserManager Default { get { return _default; } }

        public User CurrentUser
        {
            get { return _currentUser; }
            set { _currentUser = value ?? new User(); }
        }

        /// <summary>
        /// Restores the saved user; with no saved user, or an unreadable file, the current one stays.
        /// </summary>
        public void Read()
        {
            try
            {
                var xml = XmlUtil.Read(Config.UserFile);
                if (!string.IsNullOrWhiteSpace(xml))
                    CurrentUser = (User)_serializer.Deserialize(new StringReader(xml));
            }
            catch (Exception ex)
            {
                Logger.LogError("read user failed!", Config.UserFile, ex);
            }
        }

        public void Save()
        {
            try
            {
                var writer = new StringWriter();
                _serializer.Serialize(writer, CurrentUser);
                XmlUtil.Write(writer.ToString(), Config.UserFile);
            }
            catch (Exception ex)
            {
                Logger.LogError("save user failed!", Config.UserFile, ex);
            }
        }

        /// <summary>
        /// Forgets the user here and in the saved file.
        /// </summary>
        public void Logout()
        {
            CurrentUser = new User();
            Save();
        }
    }
}
