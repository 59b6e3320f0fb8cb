using System;
using System.IO;
using System.Xml.Serialization;
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Configuration
{
    /// <summary>
    /// Simple Serializer class with core methods which are normally part of the Serializer class. Class
    /// is added due to debugging issues in the Serializer class.
    /// </summary>
    public static class TF6420BaseObjectXMLSerializer
    {
        /// <summary>
        /// Serialize a TF6420 database server D.B. configuration object to a xml file at the designated path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="obj">Value must derive from I_DBSrvObject else no serialization can take place.</param>
        public static void Serialize(string path, I_DBSrvObject obj)
        {
            // OpenOrCreate does not truncate. Without SetLength(0), a shorter document would leave
            // old bytes at the end of the file.
            using (FileStream fs = File.Open(path, FileMode.OpenOrCreate))
            {
                fs.SetLength(0);
                Serialize(fs, obj);
            }
        }
        /// <summary>
        /// Serialize a TF6420 database server D.B. configuration object to a string representation.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize(I_DBSrvObject obj)
        {
            // An object whose Type is not handled writes nothing, so the result is an empty
            // string, and the path overload leaves an empty file.
            using (var ms = new MemoryStream())
            {
                Serialize(ms, obj);
                // The stream has to be rewound before reading, or ReadToEnd returns nothing.
                ms.Seek(0, SeekOrigin.Begin);
                using (var sr = new StreamReader(ms))
                {
                    return (sr.ReadToEnd());
                }
            }
        }
        /// <summary>
        /// Serialize a TF6420 database server D.B. configuration object to a given output stream.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="Obj"></param>
        static void Serialize(Stream s, I_DBSrvObject Obj)
        {
            XmlSerializer xmlSer = null;
            // The serializer is chosen by Obj.Type, not by the runtime class. If the object's
            // class does not match the type chosen for that Type value, XmlSerializer throws
            // InvalidOperationException. A null Obj throws here.
            switch (Obj.Type)
            {
                case E_DBSrvObjType.Database:
                    xmlSer = new XmlSerializer(typeof(Database));
                    break;
                case E_DBSrvObjType.ADSDevice:
                    xmlSer = new XmlSerializer(typeof(ADSDevice));
                    break;
                case E_DBSrvObjType.AutoLogGroup:
                    xmlSer = new XmlSerializer(typeof(AutoLogGroup));
                    break;
                case E_DBSrvObjType.DBSrvSettings:
                    xmlSer = new XmlSerializer(typeof(ServerSettings));
                    break;
                case E_DBSrvObjType.Table:
                    xmlSer = new XmlSerializer(typeof(Table));
                    break;
                case E_DBSrvObjType.SymbolList:
                    xmlSer = new XmlSerializer(typeof(SymbolList));
                    break;
                case E_DBSrvObjType.Symbol:
                    xmlSer = new XmlSerializer(typeof(Symbol));
                    break;
                default:
                    return;
            }

            xmlSer.Serialize(s, Obj);
        }
        /// <summary>
        /// Read the xml text of a TF6420 database server D.B. configuration file at the designated path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string Deserialize(string path)
        {
            // Returns the raw text only. FileMode.Open throws if the file does not exist.
            using (FileStream fs = File.Open(path, FileMode.Open))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    return (reader.ReadToEnd());
                }
            }
        }
        /// <summary>
        /// Deserialize TF6420 database server D.B. configuration object from a xml file to a I_DBSrvObject expression. It is necessary to cast the return value of
        /// this function to the conrete D.B. configuration type.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="dbSrvType">Determines the expected type of Deserialized output.</param>
        /// <returns></returns>
        public static I_DBSrvObject Deserialize(string path, E_DBSrvObjType dbSrvType)
        {
            I_DBSrvObject res = null;
            bool wasReadOnly = false;
            FileInfo fileInfo = null;
            try
            {
                // File.Open without an access argument asks for read/write access, which fails on
                // a read-only file. The flag is therefore recorded and cleared first. FileInfo
                // reports a missing file as read-only, so setting the flag on a missing file
                // throws, and the catch swallows that.
                fileInfo = new FileInfo(path);
                wasReadOnly = fileInfo.IsReadOnly;
                fileInfo.IsReadOnly = false;
            }
            catch
            {

            }
            // A missing path is created here as an empty file, and deserializing it throws.
            using (FileStream fs = File.Open(path, FileMode.OpenOrCreate))
            {
                // A Type value without a case leaves res null.
                switch (dbSrvType)
                {
                    case E_DBSrvObjType.DBSrvSettings:
                        XmlSerializer serSettings = new XmlSerializer(typeof(ServerSettings));
                        res = (ServerSettings)serSettings.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.Database:
                        XmlSerializer serD = new XmlSerializer(typeof(Database));
                        res = (Database)serD.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.ADSDevice:
                        XmlSerializer serA = new XmlSerializer(typeof(ADSDevice));
                        res = (ADSDevice)serA.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.AutoLogGroup:
                        XmlSerializer serLogs = new XmlSerializer(typeof(AutoLogGroup));
                        res = (AutoLogGroup)serLogs.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.Table:
                        XmlSerializer serTab = new XmlSerializer(typeof(Table));
                        res = (Table)serTab.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.SymbolList:
                        XmlSerializer serSl = new XmlSerializer(typeof(SymbolList));
                        res = (SymbolList)serSl.Deserialize(fs);
                        break;
                    case E_DBSrvObjType.Symbol:
                        XmlSerializer serSy = new XmlSerializer(typeof(Symbol));
                        res = (Symbol)serSy.Deserialize(fs);
                        break;
                }
            }
            // This restore step is skipped when deserialization throws, and the file then stays
            // writable.
            try
            {
                if (wasReadOnly && (fileInfo != null))
                {
                    fileInfo = new FileInfo(path);
                    fileInfo.IsReadOnly = true;
                }
            }
            catch
            {

            }
            return res;
        }
        /// <summary>
        /// Deserialize TF6420 database server D.B. configuration object from a xml string to a I_DBSrvObject expression. It is necessary to cast the return value of
        /// this function to the conrete D.B. configuration type.
        /// </summary>
        /// <param name="xmlText"></param>
        /// <param name="dbSrvType"></param>
        /// <param name="dummy">Dummy parameter to distuingish between method signatur of deserialize with a path / textdoc </param>
        /// <returns></returns>
        public static I_DBSrvObject Deserialize(string xmlText, E_DBSrvObjType dbSrvType, bool dummy)
        {
            // The text is written into a memory stream and rewound so that XmlSerializer reads it
            // from the start. The dummy value is never read.
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    sw.Write(xmlText);
                    sw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);
                    switch (dbSrvType)
                    {
                        case E_DBSrvObjType.DBSrvSettings:
                            XmlSerializer serSettings = new XmlSerializer(typeof(ServerSettings));
                            return (ServerSettings)serSettings.Deserialize(ms);
                        case E_DBSrvObjType.Database:
                            XmlSerializer serD = new XmlSerializer(typeof(Database));
                            return (Database)serD.Deserialize(ms);
                        case E_DBSrvObjType.ADSDevice:
                            XmlSerializer serA = new XmlSerializer(typeof(ADSDevice));
                            return (ADSDevice)serA.Deserialize(ms);
                        case E_DBSrvObjType.AutoLogGroup:
                            XmlSerializer serLogs = new XmlSerializer(typeof(AutoLogGroup));
                            return (AutoLogGroup)serLogs.Deserialize(ms);
                        case E_DBSrvObjType.Table:
                            XmlSerializer serTab = new XmlSerializer(typeof(Table));
                            return (Table)serTab.Deserialize(ms);
                        case E_DBSrvObjType.SymbolList:
                            XmlSerializer serSl = new XmlSerializer(typeof(SymbolList));
                            return (SymbolList)serSl.Deserialize(ms);
                        case E_DBSrvObjType.Symbol:
                            XmlSerializer serSy = new XmlSerializer(typeof(Symbol));
                            return (Symbol)serSy.Deserialize(ms);
                    }
                }
            }
            // Reached only for a Type value without a case.
            return null;
        }
    }
}
