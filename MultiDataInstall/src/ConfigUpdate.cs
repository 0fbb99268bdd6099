/*
 * Loads web.config from the process's current working directory, copies eight appSettings values
 * into public fields, and writes them back on request. Init must run before Update, because Update
 * edits the XmlDocument that Init loaded. Update saves to the path as computed at that moment, so
 * a changed current directory sends the save elsewhere. Every key must already exist as an add
 * element; a missing key throws and is never created.
 */
using System;
using System.IO;
using System.Xml;

namespace MultiBase.Service
{
    /// <summary>
    /// Reads and writes the connection settings in the appSettings of the web application's
    /// web.config, which lies in the current folder
    /// </summary>
    public class ConfigUpdate
    {
        #region Data members
        public string mConnectType; // "Access" or "SqlServer"
        public string mCatalogPath;
        public string mChassiPath;
        public bool mNTSecurity;
        public string mServer;
        public string mDatabase;
        public string mUser;
        public string mPassword;
        private XmlDocument mDoc;
        #endregion
        private string FileName
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "web.config"); }
        }
        /// <summary>
        /// Read the settings from web.config
        /// </summary>
        public void Init()
        {
            mDoc = new XmlDocument();
            mDoc.Load(FileName);
            mConnectType = GetValue("ConnectType");
            mCatalogPath = GetValue("CatalogPath");
            mChassiPath = GetValue("ChassiPath");
            // bool.Parse accepts only True or False, in any letter case and with surrounding white
            // space; any other text, an empty value included, throws FormatException.
            mNTSecurity = bool.Parse(GetValue("NTSecurity"));
            mServer = GetValue("Server");
            mDatabase = GetValue("Database");
            mUser = GetValue("User");
            mPassword = GetValue("Password");
        }
        /// <summary>
        /// Write the settings back and save web.config
        /// </summary>
        public void Update()
        {
            SetValue("ConnectType", mConnectType);
            SetValue("CatalogPath", mCatalogPath);
            SetValue("ChassiPath", mChassiPath);
            SetValue("NTSecurity", mNTSecurity.ToString());
            SetValue("Server", mServer);
            SetValue("Database", mDatabase);
            SetValue("User", mUser);
            SetValue("Password", mPassword);
            mDoc.Save(FileName);
        }
        private XmlElement GetSetting(string key)
        {
            // Takes the first add element with the key, so a duplicate further down is neither
            // read nor written.
            XmlElement setting = (XmlElement)mDoc.SelectSingleNode(
                string.Format("configuration/appSettings/add[@key='{0}']", key));
            if (setting == null)
                throw new Exception("Missing appSetting " + key + " in " + FileName);
            return setting;
        }
        private string GetValue(string key)
        {
            return GetSetting(key).GetAttribute("value");
        }
        private void SetValue(string key, string value)
        {
            // A null field is written as an empty value. GetAttribute also gives an empty string
            // for a missing value attribute, so Init never yields null for a string field.
            GetSetting(key).SetAttribute("value", value ?? string.Empty);
        }
    }
}
