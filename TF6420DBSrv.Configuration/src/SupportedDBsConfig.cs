using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TF6420DBSrv.Configuration
{
    /// <summary>
    ///  Configuration for all types of Storage Engines which shall be supported by the Database Server 
    /// </summary>
    public class SupportedDBsConfig
    {
        List<SupportedDBCfg> _DBs = new List<SupportedDBCfg>();

        /// <summary>
        /// Configuration of a dedicated Storage Engine
        /// </summary>
        public class SupportedDBCfg
        {
            /// <summary>
            /// Create a new Instance of SupportedDBCfg
            /// </summary>
            /// <param name="name"></param>
            /// <param name="supported"></param>
            public SupportedDBCfg(string name, bool supported)
            {
                DBTypeDllName = name;
                Supported = supported;
            }
            /// <summary>
            /// Create a new Instance of SupportedDBCfg
            /// </summary>
            /// <param name="sName"></param>
            /// <param name="sSupported"></param>
            public SupportedDBCfg(string sName, string sSupported)
            {
                // Set before the parse so that text which is null or not parsable leaves the
                // engine unsupported.
                Supported = false;

                DBTypeDllName = sName;
                try
                {
                    // Boolean.Parse accepts "true" or "false" in any case. Anything else throws,
                    // and the catch keeps the value false.
                    Supported = System.Boolean.Parse(sSupported);
                }
                catch
                {

                }
            }
            /// <summary>
            /// Name of .NET Core Dynamic Link Library which contains the Implementation of a dedicated Storage Engine
            /// </summary>
            public string DBTypeDllName { get; set; }
            /// <summary>
            /// Determine whetehr the Storage Engine is supported or not.
            /// </summary>
            public bool Supported { get; set; }

            /// <summary>
            /// Generate a byte stream of SupportedDBCfg for interchange with PLC.
            /// </summary>
            public Byte[] Bytes
            {
                get
                {
                    // Each record is Size (82) bytes: the encoded name fills bytes 0 to 80 and
                    // byte 81 holds the flag. Unused name bytes stay zero, which lets
                    // ReadConfig(Byte[]) find the end of the name. A name that encodes to more
                    // than 81 bytes makes CopyTo throw.
                    Byte[] res = new Byte[Size];
                    Encoding.Default.GetBytes(DBTypeDllName).CopyTo(res, 0);
                    // BitConverter turns a bool into one byte, 1 or 0. For example, "abc"
                    // supported gives bytes 0 to 2 set, bytes 3 to 80 zero and byte 81 equal to 1.
                    System.BitConverter.GetBytes(Supported).CopyTo(res, 81);
                    return res;
                }
            }

            /// <summary>
            /// Byte Size of SupportedDBCfg
            /// </summary>
            public static int Size { get => 82; }
        }

        /// <summary>
        /// Indicates wether SupportedDBs.xml exist or not.
        /// </summary>
        public bool FileExist { get; private set; }

        /// <summary>
        /// Enumerable of configured supported Storage Engines.
        /// </summary>
        public IEnumerable<SupportedDBCfg> SupportedDBs  { get => _DBs.Where(d => d.Supported); }

        /// <summary>
        /// Enumerable of configured unsupported Storage Engines.
        /// </summary>
        public IEnumerable<SupportedDBCfg> UnsupportedDBs { get => _DBs.Where(d => !d.Supported); }

        /// <summary>
        /// Remove all configured Storage Engines
        /// </summary>
        public void Clear()
        {
            _DBs.Clear();
        }

        /// <summary>
        /// Enumerable of configured Storage Engines.
        /// </summary>
        public IEnumerable<SupportedDBCfg> AllDBs
        {
            get
            {
                foreach(SupportedDBCfg d in _DBs)
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        ///  Lookup Storage Engine with a dedicated name.
        /// </summary>
        /// <param name="dbTypeDllName"></param>
        /// <returns></returns>
        public SupportedDBCfg FindConfigByName(string dbTypeDllName)
        {
            // Compares names ordinally and case-sensitively and returns the first match. AddConfig
            // does not reject duplicates, so a later entry with the same name is never found here.
            return _DBs.FirstOrDefault(d => (d.DBTypeDllName == dbTypeDllName));
        }

        /// <summary>
        /// Whether the Storage Engine with this name is configured as supported.
        /// </summary>
        public bool IsEnabled(string dbTypeDllName)
        {
            return FindConfigByName(dbTypeDllName)?.Supported ?? false;
        }

        /// <summary>
        /// Add a configuration of a Storage Engine
        /// </summary>
        /// <param name="dllName"></param>
        /// <param name="supported"></param>
        public void AddConfig(string dllName, bool supported)
        {
            AddConfig(new SupportedDBCfg(dllName, supported));
        }
        /// <summary>
        /// Add a configuration of a Storage Engine
        /// </summary>
        /// <param name="dbCfg"></param>
        public void AddConfig(SupportedDBCfg dbCfg)
        {
            _DBs.Add(dbCfg);
        }

        /// <summary>
        /// Read Configuration from specified .xml file. If file does not exist <see cref="FileExist"/> will be set to false.
        /// </summary>
        /// <param name="path"></param>
        public void ReadConfig(string path)
        {
            // Entries added before a failure stay in the list even though FileExist becomes false.
            _DBs.Clear();
            try
            {
                XDocument doc = XDocument.Load(path);
                // A missing root element or a missing attribute throws NullReferenceException.
                // Like a missing or malformed file, this ends in the catch.
                var el = doc.Element("DBTypeExtensionList");
                foreach(var dbType in el.Elements())
                {
                    var name = dbType.Attribute("DllName").Value;
                    var supported = dbType.Attribute("Supported").Value;
                    SupportedDBCfg cfg = new SupportedDBCfg(name, supported);
                    _DBs.Add(cfg);
                }
                FileExist = true;
            }
            catch
            {
                FileExist = false;
            }
        }

        /// <summary>
        /// Read Stream of Bytes with Configuration of all supported storage engines.
        /// </summary>
        /// <param name="byteStream"></param>
        public void ReadConfig(Byte[] byteStream)
        {
            _DBs.Clear();
            using(BinaryReader br = new BinaryReader(new MemoryStream(byteStream)))
            {
                // The array length should be a multiple of Size. A short trailing record makes
                // GetString or ReadBoolean throw.
                while(br.BaseStream.Position < br.BaseStream.Length)
                {
                    string name = Encoding.Default.GetString(br.ReadBytes(81), 0, 81);
                    // Cuts off the zero padding that Bytes writes after the name.
                    if (name.IndexOf('\0') >= 0)
                    {
                        name = name.Substring(0, name.IndexOf('\0'));
                    }
                    bool Supported = br.ReadBoolean();

                    // An empty name ends the read, so an all-zero record works as a terminator and
                    // the records after it are ignored.
                    if (String.IsNullOrEmpty(name))
                        break;

                    AddConfig(name, Supported);
                }

            }
        }
        /// <summary>
        /// Write Configuration to specified .xml File.
        /// </summary>
        /// <param name="path"></param>
        public void WriteConfig(string path)
        {
            XDocument doc = new XDocument();
            doc.Declaration = new XDeclaration("1.0", "UTF-8", "yes");

            XElement root = new XElement("DBTypeExtensionList");

            foreach (var db in _DBs)
            {
                // XAttribute writes the bool as "true" or "false", which the string constructor
                // parses back when the file is read.
                XElement dbE = new XElement("DBType", new XAttribute("DllName", db.DBTypeDllName), new XAttribute("Supported", db.Supported));
                root.Add(dbE);
            }
            doc.Add(root);
            doc.Save(path);
            FileExist = true;
        }


        /// <summary>
        /// Create a Stream of Bytes for interchanging configration data of all storage interchange configurations in an ordered 
        /// Disctionary.
        /// </summary>
        /// <returns></returns>
        public byte[] CreateByteStream()
        {
            // Records are concatenated in list order with no header. For example, three engines
            // give 3 * 82 = 246 bytes, and an empty list gives an empty array.
            using (BinaryWriter br = new BinaryWriter(new MemoryStream()))
            {
                foreach(var dbCfg in AllDBs)
                {
                    br.Write(dbCfg.Bytes);
                }
                br.Flush();
                return (br.BaseStream as MemoryStream).ToArray(); 
            }
        }
    }
}
