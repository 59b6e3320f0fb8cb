/*
 * Maintains a file-based database made of three sibling files: an XML data document, an XSD schema
 * describing its tables, and an XSL stylesheet that renders the data as HTML. CreateDB writes all
 * three with no tables. CreateTable and DeleteTable then edit the schema and stylesheet together,
 * and CreateTable also appends an empty table element to the data document. Each table is a schema
 * complex type named "<table>_Type" whose repeating "row" element carries one attribute per
 * column, typed by simple types that createColumnType builds. TableColumnTypeByName and
 * TableColumnTypes read that layout back from an XmlSchema the caller has already loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Schema;

using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.XML
{
    /// <summary>
    /// Stateless static helpers. Every call reopens and rewrites the files it works on, so callers
    /// must pass the same data path, schema path and database name to every call for one database.
    /// </summary>
    public class XMLDataBase
    {
        /// <summary>
        /// Writes the data file, then the schema, then the stylesheet. Any existing files at those
        /// paths are overwritten. There is no catch here, so I/O and XML errors reach the caller,
        /// whereas CreateTable and DeleteTable turn errors into a return value.
        /// </summary>
        public static void CreateDB(string sPath, string sDBName, string schemaPath)
        {
            string sXSLPath;
            DirectoryInfo di;

            // CreateDirectory does nothing when the folder already exists, so an existing folder
            // is reused.
            di = Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            // For "C:\db\Plant.xml" this gives "Plant", so the processing instruction below points
            // to "Plant.xsl" relative to the data file.
            sXSLPath = Path.GetFileNameWithoutExtension(sPath);

            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", "");
            doc.AppendChild(docNode);

            XmlProcessingInstruction pi = doc.CreateProcessingInstruction("xml-stylesheet", string.Format("type=\"text/xsl\" href=\"{0}.xsl\"", sXSLPath));
            doc.AppendChild(pi);

            XmlNode dbRootNode = doc.CreateElement(sDBName);
            // The attribute is created in the reserved xmlns namespace, so it serializes as a
            // declaration binding the prefix "xs" to the XML Schema instance namespace.
            dbRootNode.Attributes.Append(
                doc.CreateAttribute("xmlns", "xs", "http://www.w3.org/2000/xmlns/")).Value = "http://www.w3.org/2001/XMLSchema-instance";

            // The value is schemaPath exactly as passed, so a relative path is resolved by
            // validators against the data file's location.
            dbRootNode.Attributes.Append(
                doc.CreateAttribute("xs", "noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance")).Value = schemaPath;

            doc.AppendChild(dbRootNode);

            // Save replaces any existing data file, so calling CreateDB on an existing database
            // discards its rows.
            doc.Save(sPath);

            #region [ schema ]
            XmlSchema schema = new XmlSchema();

            XmlSchemaElement rootElement = new XmlSchemaElement();
            rootElement.Name = sDBName;

            XmlSchemaComplexType rootElementComplexType = new XmlSchemaComplexType();

            XmlSchemaSequence rootElementSubElementSequence = new XmlSchemaSequence();
            // The root holds exactly one sequence. CreateTable adds one element per table to this
            // sequence and DeleteTable removes it, and both cast the root's SchemaType and
            // Particle on the assumption that the layout is the one built here.
            rootElementSubElementSequence.MinOccursString = "1";
            rootElementSubElementSequence.MaxOccursString = "1";

            rootElementComplexType.Particle = rootElementSubElementSequence;
            rootElement.SchemaType = rootElementComplexType;

            // Add the root element to the schema.
            schema.Items.Add(rootElement);

            // Binding "xsd" makes the written schema use xsd: prefixes on its elements.
            XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
            manager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

            //Write the schema
            using (FileStream fileStream = File.Open(schemaPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // OpenOrCreate does not truncate, so the length is cut to zero first. Otherwise
                // bytes left over from a longer earlier schema would trail the new content.
                fileStream.SetLength(0);
                schema.Write(fileStream, manager);
            }

            #endregion [ schema ]
            #region [ XSL ]


            XmlDocument xsl = new XmlDocument();
            XmlNode xslDocNode = xsl.CreateXmlDeclaration("1.0", "UTF-8", "");
            xsl.AppendChild(xslDocNode);

            // Stylesheet root in the XSLT namespace, declared as version 1.0.
            XmlNode rootXMLNode = xsl.CreateElement("xsl", "stylesheet", "http://www.w3.org/1999/XSL/Transform");
            rootXMLNode.Attributes.Append(
                xsl.CreateAttribute("version")).Value = "1.0";
            rootXMLNode.Attributes.Append(
                xsl.CreateAttribute("xmlns", "xsl", "http://www.w3.org/2000/xmlns/")).Value = "http://www.w3.org/1999/XSL/Transform";

            // The only template matches the document root. CreateTable appends one heading and one
            // table per database table into the body built below.
            XmlNode rootTemplateNode = xsl.CreateElement("xsl", "template", "http://www.w3.org/1999/XSL/Transform");
            rootTemplateNode.Attributes.Append(
                xsl.CreateAttribute("match")).Value = "/";

            XmlNode htmlNode = xsl.CreateElement("html");
            XmlNode bodyNode = xsl.CreateElement("body");
            bodyNode.Attributes.Append(
                xsl.CreateAttribute("style")).Value = "font-family:Arial";

            // The body starts with two fixed h1 headings, the first coloured red, and then an h2
            // naming the database.
            XmlNode h1Node_b = xsl.CreateElement("h1");
            h1Node_b.Attributes.Append(
                xsl.CreateAttribute("style")).Value = "color:#EF0000";
            h1Node_b.InnerText = "PRIVALIX";
            bodyNode.AppendChild(h1Node_b);

            XmlNode h1Node = xsl.CreateElement("h1");
            h1Node.InnerText = "TF6420 Database Server";
            bodyNode.AppendChild(h1Node);

            XmlNode h2Node = xsl.CreateElement("h2");
            h2Node.InnerText = string.Format("Database: {0}", sDBName);
            bodyNode.AppendChild(h2Node);

            htmlNode.AppendChild(bodyNode);
            rootTemplateNode.AppendChild(htmlNode);
            rootXMLNode.AppendChild(rootTemplateNode);
            xsl.AppendChild(rootXMLNode);

            // Replaces the last three characters of the path, e.g. "C:\db\Plant.xml" becomes
            // "C:\db\Plant.xsl". That is the file the href above refers to when the extension has
            // three letters.
            xsl.Save(sPath.Remove(sPath.Length - 3, 3) + "xsl");
            #endregion [ XSL ]
        }
        /// <summary>
        /// Adds a table to the data file, the schema and the stylesheet, in that order. It returns
        /// false when all steps finish. It returns true when the table already exists in the data
        /// file or in the schema, since those checks exit before later steps, and also when any
        /// exception is caught. The result alone therefore doesn't tell these cases apart.
        /// XMLColumnTypes is indexed by each column's TypeID.
        /// </summary>
        public static bool CreateTable(string sPath, string sSchemaPath, string sDBName, string sTableName, List<SQLCommandParameter> Columnlist, string[] XMLColumnTypes)
        {
            bool bRet = false;

            try
            {
                #region [ XML file ]
                XmlDocument doc = new XmlDocument();
                // Load throws on a missing or malformed file, and the catch below turns that into
                // true.
                doc.Load(sPath);

                // Search for DataBase root Element - DataBaseName
                XmlNode DBRootElement = doc.SelectSingleNode("/" + sDBName);

                // If DataBase Root Element exist 
                if (DBRootElement != null)
                {
                    // Check if table exist
                    foreach (XmlNode ChildNode in DBRootElement.ChildNodes)
                    {
                        // if table exist the create it for second time seems not necessary
                        if (ChildNode.Name == sTableName)
                        {
                            // Returning here skips the schema and stylesheet steps as well, even
                            // if the schema has no type for this table.
                            return true;
                        }
                    }

                    //If table not exist the add to database as xmlelement
                    doc.SelectSingleNode("/" + sDBName).AppendChild(doc.CreateElement(sTableName));
                    // When the data file has no root element named sDBName, this step is skipped
                    // without error and the schema step still runs.
                    doc.Save(sPath);
                }
                #endregion [ XML file ]
                //============================
                #region [ schema definition ]
                //============================

                #region [ Check if schema file is ready for modification ]
                using (FileStream fileStream = File.Open(sSchemaPath, FileMode.Open, FileAccess.ReadWrite))
                {
                    //Check if schema file has only root element namely MyDataBase
                    XmlSchema schema = XmlSchema.Read(fileStream, null);

                    string sElementName = "";
                    XmlSchemaElement rootElement = null;
                    List<XmlSchemaSimpleType> DBTypes = new List<XmlSchemaSimpleType>();
                    List<XmlSchemaComplexType> Tables = new List<XmlSchemaComplexType>();

                    // Sorts top-level schema items by exact runtime type name into three groups:
                    // the element named sDBName, simple types (column types) and complex types
                    // (tables). Other items, including elements with other names, go into no list
                    // and are therefore dropped when the schema is rebuilt below.
                    foreach (XmlSchemaObject schObj in schema.Items)
                    {
                        sElementName = schObj.GetType().Name;

                        switch (sElementName)
                        {
                            case "XmlSchemaElement":
                                if (((XmlSchemaElement)schObj).Name == sDBName)
                                {
                                    rootElement = (XmlSchemaElement)schObj;
                                }
                                break;
                            case "XmlSchemaSimpleType":
                                DBTypes.Add((XmlSchemaSimpleType)schObj);
                                break;
                            case "XmlSchemaComplexType":
                                Tables.Add((XmlSchemaComplexType)schObj);
                                break;
                        }
                    }

                    // If table already exist return true.
                    foreach (XmlSchemaComplexType nComplexType in Tables)
                    {
                        // A match means the schema already has this table, so the method returns
                        // before writing the schema. The data file may already have gained the
                        // table element in the step above.
                        if (nComplexType.Name == sTableName + "_Type")
                        {
                            return true; // Table wurde schon angelegt in der XML-Datei
                        }
                    }

                    #endregion [ Check if schema file is ready for modification ]
                    //============================
                    #region [ Table define ]
                    //============================
                    XmlSchemaComplexType StructType = new XmlSchemaComplexType();
                    // DeleteTable, TableColumnTypeByName and TableColumnTypes all find a table by
                    // this "<table>_Type" name.
                    StructType.Name = sTableName + "_Type";

                    //============================
                    XmlSchemaElement StructRowElement = new XmlSchemaElement();
                    // Data rows are "row" elements, occurring zero or more times, with each column
                    // stored as an attribute. The stylesheet's for-each below selects the same
                    // "row" name.
                    StructRowElement.Name = "row";
                    StructRowElement.MinOccursString = "0";
                    StructRowElement.MaxOccursString = "unbounded";

                    XmlSchemaComplexType StructRowElementType = new XmlSchemaComplexType();
                    foreach (var d in Columnlist)
                    {
                        if (d.Value != null)
                        {
                            // Removes parentheses from the value, e.g. "(0)" becomes "0". A null
                            // value becomes an empty string instead.
                            d.Value = (d.Value as string).Replace("(", "").Replace(")", "");
                        }
                        else
                        {
                            d.Value = string.Empty;
                        }

                        XmlSchemaAttribute StructRowAttribute = new XmlSchemaAttribute();

                        //if type is not available then create type and modify DB type
                        if (!checkColumnTypeAvailable(XMLColumnTypes[d.TypeID], d.ValueLength.ToString(), DBTypes))
                        {
                            // A simple type is added only when no type of that name exists yet, so
                            // two columns declared as nvarchar with length 50 share one
                            // "nvarchar_50" type.
                            DBTypes.Add(createColumnType(XMLColumnTypes[d.TypeID], d.ValueLength.ToString()));
                        }


                        StructRowAttribute.Name = d.Name;

                        // Type IDs above 8 refer to the length-suffixed name, e.g. "nvarchar" with
                        // ValueLength 50 gives "nvarchar_50". Lower IDs use the plain name, such
                        // as "bigint".
                        if (d.TypeID > 8)
                        {
                            StructRowAttribute.SchemaTypeName = new XmlQualifiedName(string.Format("{0}_{1}", XMLColumnTypes[d.TypeID], d.ValueLength.ToString()));
                        }
                        else
                        {
                            StructRowAttribute.SchemaTypeName = new XmlQualifiedName(XMLColumnTypes[d.TypeID]);
                        }

                        StructRowElementType.Attributes.Add(StructRowAttribute);
                    }
                    StructRowElement.SchemaType = StructRowElementType;

                    XmlSchemaSequence StructSequence = new XmlSchemaSequence();
                    StructSequence.Items.Add(StructRowElement);

                    StructType.Particle = StructSequence;

                    Tables.Add(StructType);

                    XmlSchemaElement StructElement = new XmlSchemaElement();
                    StructElement.Name = sTableName;
                    // Refers to the table's complex type by name with no namespace, matching the
                    // schema written by CreateDB, which sets no target namespace.
                    StructElement.SchemaTypeName = new XmlQualifiedName(sTableName + "_Type");

                    // If no root element named sDBName was found, rootElement is null and this
                    // line throws. The catch then returns true, although the data file may already
                    // have been saved above.
                    XmlSchemaSequence StructRootSequence = (XmlSchemaSequence)((XmlSchemaComplexType)rootElement.SchemaType).Particle;
                    StructRootSequence.Items.Add(StructElement);
                    #endregion [ table define ]
                    #region [ write schema file ]
                    //============================

                    fileStream.SetLength(0);

                    //coppy items to the schema
                    schema.Items.Clear();
                    // Rebuilds the item list in a fixed order: simple types, then complex types,
                    // then the root element. The new table type and any new column types are
                    // already in the lists.
                    foreach (XmlSchemaSimpleType SimpleType in DBTypes)
                    {
                        schema.Items.Add(SimpleType);
                    }
                    foreach (XmlSchemaComplexType TableType in Tables)
                    {
                        schema.Items.Add(TableType);
                    }
                    schema.Items.Add(rootElement);

                    //Save schema file
                    schema.Write(fileStream);
                    #endregion
                }
                #endregion
                #region [ modify in XSL file ]

                // The stylesheet is changed only if it exists. A missing stylesheet is not treated
                // as a failure.
                if (File.Exists(sPath.Remove(sPath.Length - 3, 3) + "xsl"))
                {
                    XmlDocument xsl = new XmlDocument();
                    xsl.Load(sPath.Remove(sPath.Length - 3, 3) + "xsl");

                    // Uses the first body element in the stylesheet. If there is none, the
                    // stylesheet is left unchanged.
                    XmlNode bodyNode = xsl.SelectSingleNode("//body");
                    if (bodyNode != null)
                    {
                        XmlNode tablenameNode = xsl.CreateElement("h3");
                        tablenameNode.InnerText = string.Format("Table: {0}", sTableName);
                        bodyNode.AppendChild(tablenameNode);

                        XmlNode tableNode = xsl.CreateElement("table");

                        tableNode.Attributes.Append(
                            xsl.CreateAttribute("border")).Value = "1";

                        XmlNode tableHeadNode = xsl.CreateElement("tr");
                        tableHeadNode.Attributes.Append(
                            xsl.CreateAttribute("bgcolor")).Value = "#EF0000";
                        tableHeadNode.Attributes.Append(
                            xsl.CreateAttribute("style")).Value = "color:white";

                        // The header row gets one th per column, in Columnlist order.
                        foreach (var d in Columnlist)
                        {
                            XmlNode tableColumn = xsl.CreateElement("th");
                            tableColumn.InnerText = d.Name;
                            tableHeadNode.AppendChild(tableColumn);
                        }

                        tableNode.AppendChild(tableHeadNode);

                        XmlNode foreachNode = xsl.CreateElement("xsl", "for-each", "http://www.w3.org/1999/XSL/Transform");
                        // For database "Plant" and table "Motors" the select is
                        // "Plant/Motors/row". It is evaluated from the document root matched by
                        // the template, so each data row produces one HTML row.
                        foreachNode.Attributes.Append(
                            xsl.CreateAttribute("select")).Value = string.Format("{0}/{1}/row", sDBName, sTableName);

                        XmlNode tableRowNode = xsl.CreateElement("tr");
                        foreach (var d in Columnlist)
                        {
                            XmlNode tableDataNode = xsl.CreateElement("td");

                            // Each cell outputs the row attribute named after the column, e.g.
                            // "@Speed", so cell order matches header order.
                            XmlNode valueNode = xsl.CreateElement("xsl", "value-of", "http://www.w3.org/1999/XSL/Transform");
                            valueNode.Attributes.Append(
                            xsl.CreateAttribute("select")).Value = string.Format("@{0}", d.Name);
                            tableDataNode.AppendChild(valueNode);

                            tableRowNode.AppendChild(tableDataNode);
                        }

                        foreachNode.AppendChild(tableRowNode);
                        tableNode.AppendChild(foreachNode);

                        bodyNode.AppendChild(tableNode);

                        xsl.Save(sPath.Remove(sPath.Length - 3, 3) + "xsl");
                    }
                }
                #endregion
            }
            catch
            {
                // Any exception ends the method with true. Files already saved by earlier steps
                // keep their changes.
                bRet = true;
            }

            return bRet;
        }
        /// <summary>
        /// Removes a table's type from the schema and its heading and table from the stylesheet.
        /// sPath is used only to derive the stylesheet path; the data file is not opened. It
        /// returns false when the method finishes, and true when the schema has no
        /// "&lt;table&gt;_Type" or when any exception is caught.
        /// </summary>
        public static bool DeleteTable(string sPath, string schemaPath, string sDBName, string sTableName)
        {
            bool bRet = false;
            try
            {
                #region [ modify schema ]
                // FileMode.Open throws when the schema file is missing, and the catch turns that
                // into true.
                using (FileStream fileStream = File.Open(schemaPath, FileMode.Open, FileAccess.ReadWrite))
                {
                    XmlSchema schema = XmlSchema.Read(fileStream, null);
                    string sElementName = "";
                    XmlSchemaElement rootElement = null;
                    List<XmlSchemaSimpleType> DBTypes = new List<XmlSchemaSimpleType>();
                    List<XmlSchemaComplexType> Tables = new List<XmlSchemaComplexType>();
                    foreach (XmlSchemaObject schObj in schema.Items)
                    {
                        sElementName = schObj.GetType().Name;

                        switch (sElementName)
                        {
                            case "XmlSchemaElement":
                                if (((XmlSchemaElement)schObj).Name == sDBName)
                                {
                                    rootElement = (XmlSchemaElement)schObj;
                                }
                                break;
                            case "XmlSchemaSimpleType":
                                DBTypes.Add((XmlSchemaSimpleType)schObj);
                                break;
                            case "XmlSchemaComplexType":
                                Tables.Add((XmlSchemaComplexType)schObj);
                                break;
                        }
                    }

                    // The name comparison is case-sensitive, so the table name must match the
                    // casing used at creation.
                    bool bExist = false;
                    // Check if table exists.
                    foreach (XmlSchemaComplexType nComplexType in Tables)
                    {
                        if (nComplexType.Name == sTableName + "_Type")
                        {
                            bExist = true;
                        }

                    }

                    // If table not exist return true.
                    if (!bExist)
                    {
                        // Returning here also leaves the stylesheet untouched.
                        return true;
                    }

                    //coppy items to the schema
                    schema.Items.Clear();
                    foreach (XmlSchemaSimpleType SimpleType in DBTypes)
                    {
                        schema.Items.Add(SimpleType);
                    }
                    foreach (XmlSchemaComplexType TableType in Tables)
                    {
                        // All complex types except this table's are written back. Simple types are
                        // kept even if only the removed table used them.
                        if (TableType.Name != sTableName + "_Type")
                        {
                            schema.Items.Add(TableType);
                        }
                    }

                    // Removes the first element in the root sequence whose name equals the table
                    // name. Each item is cast to XmlSchemaElement, which is what CreateTable adds
                    // there.
                    for (int i = 0; i < ((XmlSchemaSequence)((XmlSchemaComplexType)rootElement.SchemaType).Particle).Items.Count; i++)
                    {
                        if (((XmlSchemaElement)((XmlSchemaSequence)((XmlSchemaComplexType)rootElement.SchemaType).Particle).Items[i]).Name == sTableName)
                        {
                            ((XmlSchemaSequence)((XmlSchemaComplexType)rootElement.SchemaType).Particle).Items.RemoveAt(i);
                            break;
                        }
                    }

                    // The root element is added last, in the same order CreateTable writes.
                    schema.Items.Add(rootElement);

                    //Save schema file; truncated only now, so a failure above leaves it as it was
                    fileStream.SetLength(0);
                    schema.Write(fileStream);
                }
                #endregion [ modify schema ]
                #region [ modify xsl ]
                if (File.Exists(sPath.Remove(sPath.Length - 3, 3) + "xsl"))
                {
                    XmlDocument xsl = new XmlDocument();
                    xsl.Load(sPath.Remove(sPath.Length - 3, 3) + "xsl");

                    // Selects h3 elements that are direct children of a body element.
                    XmlNodeList h3Nodes = xsl.SelectNodes("//body/h3");
                    if (h3Nodes.Count > 0)
                    {
                        XmlNode h3TablenameNode = null;
                        foreach (XmlNode h3Node in h3Nodes)
                        {
                            // Compares against the exact text CreateTable writes, "Table: <name>".
                            if (h3Node.InnerText == string.Format("Table: {0}", sTableName))
                            {
                                h3TablenameNode = h3Node;
                                break;
                            }
                        }
                        if (h3TablenameNode != null)
                        {
                            // Relies on CreateTable having appended the table directly after its
                            // heading. If the heading has no following sibling, nothing is removed
                            // and the file is not saved.
                            XmlNode tableNode = h3TablenameNode.NextSibling;
                            if (tableNode != null)
                            {
                                XmlNode parentNode = tableNode.ParentNode;

                                parentNode.RemoveChild(h3TablenameNode);
                                parentNode.RemoveChild(tableNode);

                                xsl.Save(sPath.Remove(sPath.Length - 3, 3) + "xsl");
                            }
                        }
                    }
                }
                #endregion            
            }
            catch
            {
                bRet = true;
            }
            return bRet;
        }

        #region [ Schema functionality ] - needed for modify schema - Read schema and create based new type of data type form SQL +  
        /// <summary>
        /// Builds a new XSD simple type restricting a built-in type: bigint to long, integer to
        /// integer, smallint to short, tinyint to byte, bit to boolean, money, float and real to
        /// double, and datetime to dateTime. ntext, nchar and nvarchar map to string, and image,
        /// binary and varbinary map to hexBinary. Each call returns a new object.
        /// </summary>
        private static XmlSchemaSimpleType createColumnType(string sColumnType, string sColumnProperty)
        {
            switch (sColumnType)
            {
                case "bigint":
                    XmlSchemaSimpleType bigint = new XmlSchemaSimpleType();
                    bigint.Name = "bigint";

                    XmlSchemaSimpleTypeRestriction bigint_restriction = new XmlSchemaSimpleTypeRestriction();
                    bigint_restriction.BaseTypeName = new XmlQualifiedName("long", "http://www.w3.org/2001/XMLSchema");
                    bigint.Content = bigint_restriction;

                    return bigint;

                case "integer":
                    XmlSchemaSimpleType integer = new XmlSchemaSimpleType();
                    integer.Name = "integer";

                    XmlSchemaSimpleTypeRestriction integer_restriction = new XmlSchemaSimpleTypeRestriction();
                    integer_restriction.BaseTypeName = new XmlQualifiedName("integer", "http://www.w3.org/2001/XMLSchema");
                    integer.Content = integer_restriction;

                    return integer;

                case "smallint":
                    XmlSchemaSimpleType smallint = new XmlSchemaSimpleType();
                    smallint.Name = "smallint";

                    XmlSchemaSimpleTypeRestriction smallint_restriction = new XmlSchemaSimpleTypeRestriction();
                    smallint_restriction.BaseTypeName = new XmlQualifiedName("short", "http://www.w3.org/2001/XMLSchema");
                    smallint.Content = smallint_restriction;

                    return smallint;

                case "tinyint":
                    XmlSchemaSimpleType tinyint = new XmlSchemaSimpleType();
                    tinyint.Name = "tinyint";

                    XmlSchemaSimpleTypeRestriction tinyint_restriction = new XmlSchemaSimpleTypeRestriction();
                    tinyint_restriction.BaseTypeName = new XmlQualifiedName("byte", "http://www.w3.org/2001/XMLSchema");
                    tinyint.Content = tinyint_restriction;

                    return tinyint;

                case "bit":
                    XmlSchemaSimpleType bit = new XmlSchemaSimpleType();
                    bit.Name = "bit";

                    XmlSchemaSimpleTypeRestriction bit_restriction = new XmlSchemaSimpleTypeRestriction();
                    bit_restriction.BaseTypeName = new XmlQualifiedName("boolean", "http://www.w3.org/2001/XMLSchema");
                    bit.Content = bit_restriction;

                    return bit;

                case "money":
                    XmlSchemaSimpleType money = new XmlSchemaSimpleType();
                    money.Name = "money";

                    XmlSchemaSimpleTypeRestriction money_restriction = new XmlSchemaSimpleTypeRestriction();
                    money_restriction.BaseTypeName = new XmlQualifiedName("double", "http://www.w3.org/2001/XMLSchema");
                    money.Content = money_restriction;

                    return money;

                case "float":
                    XmlSchemaSimpleType float_ = new XmlSchemaSimpleType();
                    float_.Name = "float";

                    XmlSchemaSimpleTypeRestriction float_restriction = new XmlSchemaSimpleTypeRestriction();
                    float_restriction.BaseTypeName = new XmlQualifiedName("double", "http://www.w3.org/2001/XMLSchema");
                    float_.Content = float_restriction;

                    return float_;

                case "real":
                    XmlSchemaSimpleType real = new XmlSchemaSimpleType();
                    real.Name = "real";

                    XmlSchemaSimpleTypeRestriction real_restriction = new XmlSchemaSimpleTypeRestriction();
                    real_restriction.BaseTypeName = new XmlQualifiedName("double", "http://www.w3.org/2001/XMLSchema");
                    real.Content = real_restriction;

                    return real;

                case "datetime":
                    XmlSchemaSimpleType datetime = new XmlSchemaSimpleType();
                    datetime.Name = "datetime";

                    XmlSchemaSimpleTypeRestriction datetime_restriction = new XmlSchemaSimpleTypeRestriction();
                    datetime_restriction.BaseTypeName = new XmlQualifiedName("dateTime", "http://www.w3.org/2001/XMLSchema");
                    datetime.Content = datetime_restriction;

                    return datetime;

                case "ntext":
                    XmlSchemaSimpleType ntext = new XmlSchemaSimpleType();
                    ntext.Name = "ntext";

                    XmlSchemaSimpleTypeRestriction ntext_restriction = new XmlSchemaSimpleTypeRestriction();
                    ntext_restriction.BaseTypeName = new XmlQualifiedName("string", "http://www.w3.org/2001/XMLSchema");

                    // With a non-empty property the type is renamed, e.g. "100" gives "ntext_100",
                    // and gets a maxLength facet of 100 characters. checkColumnTypeAvailable and
                    // CreateTable's attribute type names look for this suffixed form.
                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        ntext.Name = string.Format("ntext_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet ntext_maxlength = new XmlSchemaMaxLengthFacet();
                        ntext_maxlength.Value = sColumnProperty;
                        ntext_restriction.Facets.Add(ntext_maxlength);
                    }

                    ntext.Content = ntext_restriction;

                    return ntext;

                case "nchar":
                    XmlSchemaSimpleType nchar = new XmlSchemaSimpleType();
                    nchar.Name = "nchar";

                    XmlSchemaSimpleTypeRestriction nchar_restriction = new XmlSchemaSimpleTypeRestriction();
                    nchar_restriction.BaseTypeName = new XmlQualifiedName("string", "http://www.w3.org/2001/XMLSchema");

                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        nchar.Name = string.Format("nchar_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet nchar_maxlength = new XmlSchemaMaxLengthFacet();
                        nchar_maxlength.Value = sColumnProperty;
                        nchar_restriction.Facets.Add(nchar_maxlength);
                    }

                    nchar.Content = nchar_restriction;

                    return nchar;

                case "image":
                    XmlSchemaSimpleType image = new XmlSchemaSimpleType();
                    image.Name = "image";

                    XmlSchemaSimpleTypeRestriction image_restriction = new XmlSchemaSimpleTypeRestriction();
                    // For hexBinary, XSD counts maxLength in octets, so "image_16" allows 16
                    // bytes, written as 32 hex digits.
                    image_restriction.BaseTypeName = new XmlQualifiedName("hexBinary", "http://www.w3.org/2001/XMLSchema");

                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        image.Name = string.Format("image_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet image_maxlength = new XmlSchemaMaxLengthFacet();
                        image_maxlength.Value = sColumnProperty;
                        image_restriction.Facets.Add(image_maxlength);
                    }

                    image.Content = image_restriction;

                    return image;

                case "nvarchar":
                    XmlSchemaSimpleType nvarchar = new XmlSchemaSimpleType();
                    nvarchar.Name = "nvarchar";

                    XmlSchemaSimpleTypeRestriction nvarchar_restriction = new XmlSchemaSimpleTypeRestriction();
                    nvarchar_restriction.BaseTypeName = new XmlQualifiedName("string", "http://www.w3.org/2001/XMLSchema");

                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        nvarchar.Name = string.Format("nvarchar_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet nvarchar_maxlength = new XmlSchemaMaxLengthFacet();
                        nvarchar_maxlength.Value = sColumnProperty;
                        nvarchar_restriction.Facets.Add(nvarchar_maxlength);
                    }

                    nvarchar.Content = nvarchar_restriction;

                    return nvarchar;

                case "binary":
                    XmlSchemaSimpleType binary = new XmlSchemaSimpleType();
                    binary.Name = "binary";

                    XmlSchemaSimpleTypeRestriction binary_restriction = new XmlSchemaSimpleTypeRestriction();
                    binary_restriction.BaseTypeName = new XmlQualifiedName("hexBinary", "http://www.w3.org/2001/XMLSchema");

                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        binary.Name = string.Format("binary_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet binary_maxlength = new XmlSchemaMaxLengthFacet();
                        binary_maxlength.Value = sColumnProperty;
                        binary_restriction.Facets.Add(binary_maxlength);
                    }

                    binary.Content = binary_restriction;

                    return binary;

                case "varbinary":
                    XmlSchemaSimpleType varbinary = new XmlSchemaSimpleType();
                    varbinary.Name = "varbinary";

                    XmlSchemaSimpleTypeRestriction varbinary_restriction = new XmlSchemaSimpleTypeRestriction();
                    varbinary_restriction.BaseTypeName = new XmlQualifiedName("hexBinary", "http://www.w3.org/2001/XMLSchema");

                    if (!string.IsNullOrEmpty(sColumnProperty))
                    {
                        varbinary.Name = string.Format("varbinary_{0}", sColumnProperty);

                        XmlSchemaMaxLengthFacet varbinary_maxlength = new XmlSchemaMaxLengthFacet();
                        varbinary_maxlength.Value = sColumnProperty;
                        varbinary_restriction.Facets.Add(varbinary_maxlength);
                    }

                    varbinary.Content = varbinary_restriction;

                    return varbinary;

                // Type names not listed above produce null.
                default:
                    return null;
            }
        }
        /// <summary>
        /// Reports whether DBTypes already holds a type with the name createColumnType would give
        /// for these arguments. It compares names only, not facets or base types.
        /// </summary>
        private static bool checkColumnTypeAvailable(string sColumnType, string sColumnProperty, List<XmlSchemaSimpleType> DBTypes)
        {
            // These are the six types that createColumnType renames with a length suffix, so this
            // list has to match those cases.
            string[] types = { "ntext", "nchar", "image", "nvarchar", "binary", "varbinary" };
            bool bPropertyNeeded = false;

            foreach (string type in types)
            {
                if (type == sColumnType)
                {
                    bPropertyNeeded = true;
                    break;
                }
            }

            foreach (XmlSchemaSimpleType item in DBTypes)
            {
                // ("nvarchar", "50") looks for "nvarchar_50". ("bigint", "8") looks for "bigint",
                // because bigint is not in the list. ("nvarchar", "") looks for plain "nvarchar".
                if (!string.IsNullOrEmpty(sColumnProperty) & bPropertyNeeded)
                {
                    if (item.Name == string.Format("{0}_{1}", sColumnType, sColumnProperty))
                    {
                        return true;
                    }
                }
                else
                {
                    if (item.Name == sColumnType)
                    {
                        return true;
                    }
                }
            }

            // Also reached when DBTypes is empty.
            return false;
        }
        /// <summary>
        /// Returns the type name of a column's attribute, such as "nvarchar_50" or "bigint". It
        /// returns an empty string when the table or column is not found. The table name match is
        /// case-sensitive. The casts assume the layout CreateTable writes: a sequence whose first
        /// item is the row element with an inline complex type.
        /// </summary>
        public static string TableColumnTypeByName(XmlSchema schema, string sTableName, string sColumnName)
        {
            string columnType = string.Empty;

            foreach (XmlSchemaObject nSchemaObj in schema.Items)
            {
                if (nSchemaObj.GetType() == typeof(XmlSchemaComplexType))
                {
                    XmlSchemaComplexType nComplexType = (XmlSchemaComplexType)nSchemaObj;
                    if (nComplexType.Name == sTableName + "_Type")
                    {
                        //Parameter tablenamyType
                        foreach (XmlSchemaObject Attribute in (((XmlSchemaComplexType)((XmlSchemaElement)(((XmlSchemaSequence)nComplexType.Particle).Items[0])).SchemaType).Attributes))
                        {
                            // Every attribute of the row type is cast to XmlSchemaAttribute, which
                            // is all CreateTable adds there.
                            XmlSchemaAttribute TableAttribute = (XmlSchemaAttribute)Attribute;
                            if (TableAttribute.Name == sColumnName)
                            {
                                columnType = TableAttribute.SchemaTypeName.Name;
                                break;
                            }
                        }
                        // Stops at the first matching table type, whether or not the column was
                        // found.
                        break;
                    }
                }
            }
            return columnType;
        }
        /// <summary>
        /// Pairs a column name with its schema type name, as TableColumnTypes returns them.
        /// </summary>
        public struct ST_ColumnType
        {
            public string sColumnName;
            public string sColumnType;

            public ST_ColumnType(string sName, string sType)
            {
                this.sColumnName = sName;
                this.sColumnType = sType;
            }
        }
        /// <summary>
        /// Lists every column of the table, in the order its attributes appear in the schema, which
        /// is the Columnlist order used at creation. A null schema or an unknown table gives an
        /// empty list.
        /// </summary>
        public static List<ST_ColumnType> TableColumnTypes(XmlSchema schema, string sTableName)
        {
            List<ST_ColumnType> _lst = new List<ST_ColumnType>();

            if (schema != null)
            {
                foreach (XmlSchemaObject nSchemaObj in schema.Items)
                {
                    if (nSchemaObj.GetType() == typeof(XmlSchemaComplexType))
                    {
                        XmlSchemaComplexType nComplexType = (XmlSchemaComplexType)nSchemaObj;
                        // Case-insensitive via ToUpper, so "motors" finds "Motors_Type", unlike
                        // TableColumnTypeByName.
                        if (nComplexType.Name.ToUpper() == sTableName.ToUpper() + "_TYPE")
                        {
                            //Parameter tablenamyType
                            foreach (XmlSchemaObject Attribute in (((XmlSchemaComplexType)((XmlSchemaElement)(((XmlSchemaSequence)nComplexType.Particle).Items[0])).SchemaType).Attributes))
                            {
                                XmlSchemaAttribute TableAttribute = (XmlSchemaAttribute)Attribute;
                                _lst.Add(new ST_ColumnType(TableAttribute.Name, TableAttribute.SchemaTypeName.Name));
                            }
                            break;
                        }
                    }
                }
                // Shrinks the list's capacity to its count before returning.
                _lst.TrimExcess();
            }
            return _lst;
        }

        #endregion [ Schema functionality ] 
    }
}
