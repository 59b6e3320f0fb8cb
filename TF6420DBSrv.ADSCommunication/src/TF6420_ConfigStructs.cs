/*
 * Turns database settings read through IDatabase into fixed-layout byte blocks, with one nested
 * struct per database kind. Each constructor copies the settings its kind needs and fixes the two
 * header enums. Its RawData getter then allocates a zero-filled buffer and writes the fields at
 * fixed offsets: a 16-bit object type, a 16-bit database type, then the remaining fields. Text
 * goes in as AdsProtocolEncoding bytes, each string in its own 256-byte slot. In most layouts
 * nothing after the header is written unless the server name is non-empty, so an empty server
 * gives a header followed by zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Errors;

namespace TF6420DBSrv.ADSCommunication
{
  /// <summary>
  /// Only groups the per-database layout structs and their shared size constants; it holds no state
  /// of its own.
  /// </summary>
  public class TF6420_ConfigStructs
  {
    /// <summary>
    /// Width of every text slot in the layouts; a string's encoded bytes start at the slot's first
    /// byte and the bytes after them stay zero.
    /// </summary>
    private const Int32 STRINGLENGTH = 256;
    /// <summary>
    /// Bytes per enum field in the layouts; each enum is cast to UInt16 before encoding, which
    /// matches these 2 bytes.
    /// </summary>
    private const Int32 ENUMSIZE = sizeof(Int16);

    #region Constructor
    public TF6420_ConfigStructs()
    { }
    #endregion

    /// <summary>
    /// MS_Server layout: the header, then five text slots (server, provider, database, user ID,
    /// password), then a one-byte authentication flag, 1285 bytes in total.
    /// </summary>
    public struct T_DBConfig_MsSQL
    {
      /// <summary>
      /// Private so callers cannot change it; the constructor always sets Database, while a
      /// default-constructed struct leaves it 0.
      /// </summary>
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sProvider;
      public String sDatabase;
      public String sUserID;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_MsSQL(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.MS_Server;

        sServer = db.ServerName;
        sProvider = db.Provider;
        sDatabase = db.DatabaseName;
        sUserID = db.UserID;
        sPassword = db.Password;
        bAuthentification = db.Authentication;;
      }

      public Byte[] RawData
      {
        get
        {
          // 256*5 + 2 + 2 + 1 = 1285 bytes; new byte arrays start zeroed, so slots for null or
          // empty strings stay all zero.
          Byte[] Data = new Byte[STRINGLENGTH * 5 + ENUMSIZE + ENUMSIZE + sizeof(Boolean)];
                    // Offset 0 holds the object type and offset 2 the database type, each as two
                    // bytes in BitConverter's host byte order.
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          // With no server name only the 4-byte header is filled; every other field, including the
          // flag, stays zero.
          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sProvider)) AdsProtocolEncoding.Encoding.GetBytes(sProvider).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);
            if (!String.IsNullOrEmpty(sUserID)) AdsProtocolEncoding.Encoding.GetBytes(sUserID).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 3);
            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 4);

            // The flag goes last, at 4 + 1280 = 1284, the final byte; BitConverter writes true as
            // 1 and false as 0.
            BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 5);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// ASCII layout: the header, then a server slot at 4 and a separator slot at 260, 516 bytes in
    /// total.
    /// </summary>
    public struct T_DBConfig_ASCII
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sSeparator;

      public T_DBConfig_ASCII(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.ASCII;

        sServer = db.ServerName;
        sSeparator = db.ASCIISeparator;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH * 2 + ENUMSIZE + ENUMSIZE];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            // An empty separator is encoded as ";" instead, so a non-empty server is never sent
            // without a separator; the getter also stores ";" back into the field of the struct
            // instance it runs on.
            if (String.IsNullOrEmpty(sSeparator)) sSeparator = ";";
            AdsProtocolEncoding.Encoding.GetBytes(sSeparator).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// MS_Access layout: the header plus server and provider slots, 516 bytes; it has the same
    /// shape as the MS_Excel layout and differs only in the database type.
    /// </summary>
    public struct T_DBConfig_MsAccess
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sProvider;

      public T_DBConfig_MsAccess(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.MS_Access;

        sServer = db.ServerName;
        sProvider = db.Provider;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH * 2 + ENUMSIZE + ENUMSIZE];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            // Provider starts at 4 + 256 = 260, directly after the server slot.
            if (!String.IsNullOrEmpty(sProvider)) AdsProtocolEncoding.Encoding.GetBytes(sProvider).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// MS_Compact_Server layout: the header, server and password slots, then the authentication
    /// byte at 516, 517 bytes in total; the SQLite layout has the same shape.
    /// </summary>
    public struct T_DBConfig_MsCompactSQL
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_MsCompactSQL(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.MS_Compact_Server;

        sServer = db.ServerName;
        sPassword = db.Password;
        bAuthentification = db.Authentication;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH * 2 + ENUMSIZE + ENUMSIZE + sizeof(Boolean)];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);

            BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// MS_Excel layout, the same shape as MS_Access: header at 0 and 2, server at 4, provider at
    /// 260, 516 bytes.
    /// </summary>
    public struct T_DBConfig_MsExcel
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sProvider;

      public T_DBConfig_MsExcel(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.MS_Excel;

        sServer = db.ServerName;
        sProvider = db.Provider;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH * 2 + ENUMSIZE + ENUMSIZE];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sProvider)) AdsProtocolEncoding.Encoding.GetBytes(sProvider).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// NET_MySQL layout, 1033 bytes: server at 4, database at 260, the 4-byte port at 516, user ID
    /// at 520, password at 776 and the authentication byte at 1032. The port sits between text
    /// slots, so every later offset carries an extra sizeof(UInt32).
    /// </summary>
    public struct T_DBConfig_NET_MySQL
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sDatabase;
      public UInt32 nPort;
      public String sUserID;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_NET_MySQL(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.NET_MySQL;

        sServer = db.ServerName;
        sDatabase = db.DatabaseName;
        nPort = db.Port;
        sUserID = db.UserID;
        sPassword = db.Password;
        bAuthentification = db.Authentication;
      }

      public Byte[] RawData
      {
        get
        {

          Byte[] Data = new Byte[STRINGLENGTH * 4 + ENUMSIZE + ENUMSIZE + sizeof(UInt32) + sizeof(Boolean)];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);
            
            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
            
            // Written only inside the server check, so a port set without a server name is still
            // sent as zero.
            BitConverter.GetBytes(nPort).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);
            
            if (!String.IsNullOrEmpty(sUserID)) AdsProtocolEncoding.Encoding.GetBytes(sUserID).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2 + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 3 + sizeof(UInt32));

            BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 4 + sizeof(UInt32));
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// SQLite layout: the header, a server slot at 4, a password slot at 260 and the authentication
    /// byte at 516, 517 bytes.
    /// </summary>
    public struct T_DBConfig_SQLite
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_SQLite(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.SQLite;

        sServer = db.ServerName;
        sPassword = db.Password;
        bAuthentification = db.Authentication;
      }

      public Byte[] RawData
      {
        get
        {
					Byte[] Data = new Byte[STRINGLENGTH * 2 + ENUMSIZE + ENUMSIZE + sizeof(Boolean)];
					BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
					BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

					if (!String.IsNullOrEmpty(sServer))
					{
						AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

						if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
						BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);
					}

					return Data;
        }
      }
    }

    /// <summary>
    /// XML layout: the header, then server, schema and database slots at 4, 260 and 516, 772 bytes;
    /// the schema value comes from IDatabase.Scheme.
    /// </summary>
    public struct T_DBConfig_XML
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sSchema;
      public String sDatabase;

      public T_DBConfig_XML(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.XML;

        sServer = db.ServerName;
        sSchema = db.Scheme;
        sDatabase = db.DatabaseName;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH*3+ENUMSIZE + ENUMSIZE];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sSchema)) AdsProtocolEncoding.Encoding.GetBytes(sSchema).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH*2);
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// ODBC layout of variable length: the header, the ODBC subtype, the parameter count, then one
    /// pair of 256-byte slots (name, value) per connection-string parameter. The server name is
    /// stored but never written to RawData.
    /// </summary>
    public struct T_DBConfig_Odbc_Database
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public E_OdbcSubType eOdbcSubType;
      public UInt16 nParameterCount;
      public ConnStringParameter[] arrParameter;
      public String sServer;

      public T_DBConfig_Odbc_Database(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.Database_Odbc;

        eOdbcSubType  = db.OdbcSubType;
        // Count and array come from the same list here; RawData sizes the buffer from the count
        // but walks the array, so both fields must keep describing the same parameters.
        nParameterCount = (UInt16)(db.ParameterList.Count);
        arrParameter  = db.ParameterList.ToArray();
        sServer = db.ServerName;
      }

      public Byte[] RawData
      {
        get
        {
          // 8 header bytes plus 512 per parameter; for example 3 parameters give 8 + 1536 = 1544
          // bytes, and zero parameters give just the 8-byte header.
          Byte[] Data = new Byte[ENUMSIZE + ENUMSIZE + ENUMSIZE + sizeof(UInt16) +
                                 nParameterCount * (STRINGLENGTH * 2)];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);
          BitConverter.GetBytes((UInt16)eOdbcSubType).CopyTo(Data, ENUMSIZE + ENUMSIZE);
          // The count lands at offset 6, after the three 2-byte enums (object type at 0, database
          // type at 2, subtype at 4).
          BitConverter.GetBytes(nParameterCount).CopyTo(Data, ENUMSIZE + ENUMSIZE + sizeof(UInt16));

          // The first pair starts at 8 and each pass advances 256 for the name and 256 for the
          // value, so parameter i's name sits at 8 + 512*i.
          int offset = ENUMSIZE + ENUMSIZE + sizeof(UInt16) + sizeof(UInt16);
          // Unlike the other layouts, no server-name check guards these writes.
          foreach (var parameter in arrParameter)
          {
            if (!String.IsNullOrEmpty(parameter.ParameterName))
              AdsProtocolEncoding.Encoding.GetBytes(parameter.ParameterName).CopyTo(Data, offset);
            // Advances even when the name is empty, so the value and later pairs keep their fixed
            // positions.
            offset = offset + STRINGLENGTH;

            if (!String.IsNullOrEmpty(parameter.ParameterValue))
              AdsProtocolEncoding.Encoding.GetBytes(parameter.ParameterValue).CopyTo(Data, offset);
            offset = offset + STRINGLENGTH;
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// ODP_Oracle layout, 1545 bytes: the 4-byte port at 4, then six text slots from 8 in steps of
    /// 256 (server, database, protocol, schema, user ID, password), then the authentication byte at
    /// 1544.
    /// </summary>
    public struct T_DBConfig_ODP_Oracle
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sDatabase;
      public UInt32 nPort;
      public String sProtocol;
      public String sSchema;
      public String sUserID;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_ODP_Oracle(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.ODP_Oracle;

        sServer = db.ServerName;
        sDatabase = db.DatabaseName;
        nPort = db.Port;
        sProtocol = db.Protocol;
        sSchema = db.Scheme;
        sUserID = db.UserID;
        sPassword = db.Password;
        bAuthentification = db.Authentication;
      }

      public Byte[] RawData
      {
        get
        {
          Byte[] Data = new Byte[STRINGLENGTH * 6 + ENUMSIZE + ENUMSIZE + sizeof(UInt32) + sizeof(Boolean)];
                    BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
                    BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);
          // Unlike the MySQL and Postgres layouts, the port comes before the server check and
          // before all text, so it is sent even when the server name is empty.
          BitConverter.GetBytes(nPort).CopyTo(Data, ENUMSIZE + ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE + sizeof(UInt32));

            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sProtocol)) AdsProtocolEncoding.Encoding.GetBytes(sProtocol).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2 + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sSchema)) AdsProtocolEncoding.Encoding.GetBytes(sSchema).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 3 + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sUserID)) AdsProtocolEncoding.Encoding.GetBytes(sUserID).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 4 + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 5 + sizeof(UInt32));

            BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 6 + sizeof(UInt32));
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// NpgSql_Postgres layout, identical in shape to NET_MySQL: 1033 bytes, with the port at 516
    /// between the database and user ID slots and the authentication byte at 1032.
    /// </summary>
    public struct T_DBConfig_NpgSQL_Postgres
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sDatabase;
      public UInt32 nPort;
      public String sUserID;
      public String sPassword;
      public Boolean bAuthentification;

      public T_DBConfig_NpgSQL_Postgres(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.NpgSql_Postgres;

        sServer = db.ServerName;
        sDatabase = db.DatabaseName;
        nPort = db.Port;
        sUserID = db.UserID;
        sPassword = db.Password;
        bAuthentification = db.Authentication;
      }

      public Byte[] RawData
      {
        get
        {

          Byte[] Data = new Byte[STRINGLENGTH * 4 + ENUMSIZE + ENUMSIZE + sizeof(UInt32) + sizeof(Boolean)];
          BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
          BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);

            BitConverter.GetBytes(nPort).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);

            if (!String.IsNullOrEmpty(sUserID)) AdsProtocolEncoding.Encoding.GetBytes(sUserID).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2 + sizeof(UInt32));
            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 3 + sizeof(UInt32));

            BitConverter.GetBytes(bAuthentification).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 4 + sizeof(UInt32));
          }

          return Data;
        }
      }
    }

    /// <summary>
    /// MongoDb layout, 1798 bytes: seven text slots from 4 (server, database, user ID, password,
    /// SSL CA, SSL certificate file, SSL certificate password), then the authentication mechanism
    /// as a 2-byte value at 1796; it has no authentication flag byte.
    /// </summary>
    public struct T_DBConfig_MongoDB
    {
      private E_DBSrvObjType eConfigType;
      public E_DatabaseType eDBType;
      public String sServer;
      public String sDatabase;
      public String sUserID;
      public String sPassword;
      public E_AuthenticationMechanism authMech;

      public String sSslCA;
      public String sSslCertFileName;
      public String sSslCertPassword;

      public T_DBConfig_MongoDB(IDatabase db)
      {
        eConfigType = E_DBSrvObjType.Database;
        eDBType = E_DatabaseType.MongoDb;

        this.sServer = db.ServerName;
        this.sDatabase = db.DatabaseName;
        this.sUserID = db.UserID;
        this.sPassword = db.Password;
        this.authMech = db.AuthenticationMechanism;

        sSslCA = db.SslCa;
        sSslCertFileName = db.SslCertFilePath;
        sSslCertPassword = db.SslCertPassword;
      }

      public Byte[] RawData
      {
        get
        {
          // 256*7 + 2 + 2 + 2 bytes; the final sizeof(UInt16) reserves room for the authentication
          // mechanism enum.
          Byte[] Data = new Byte[STRINGLENGTH * 7 + ENUMSIZE + ENUMSIZE + sizeof(UInt16)];
          BitConverter.GetBytes((UInt16)eConfigType).CopyTo(Data, 0);
          BitConverter.GetBytes((UInt16)eDBType).CopyTo(Data, ENUMSIZE);

          if (!String.IsNullOrEmpty(sServer))
          {
            AdsProtocolEncoding.Encoding.GetBytes(sServer).CopyTo(Data, ENUMSIZE + ENUMSIZE);

            if (!String.IsNullOrEmpty(sDatabase)) AdsProtocolEncoding.Encoding.GetBytes(sDatabase).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH);
            if (!String.IsNullOrEmpty(sUserID)) AdsProtocolEncoding.Encoding.GetBytes(sUserID).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 2);
            if (!String.IsNullOrEmpty(sPassword)) AdsProtocolEncoding.Encoding.GetBytes(sPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 3);
            if (!String.IsNullOrEmpty(sSslCA)) AdsProtocolEncoding.Encoding.GetBytes(sSslCA).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 4);
            if (!String.IsNullOrEmpty(sSslCertFileName)) AdsProtocolEncoding.Encoding.GetBytes(sSslCertFileName).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 5);
            if (!String.IsNullOrEmpty(sSslCertPassword)) AdsProtocolEncoding.Encoding.GetBytes(sSslCertPassword).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 6);

            // With no server name the mechanism stays 0, whatever authMech holds.
            BitConverter.GetBytes((UInt16)authMech).CopyTo(Data, ENUMSIZE + ENUMSIZE + STRINGLENGTH * 7);
          }

          return Data;
        }
      }
    }
  }
}
