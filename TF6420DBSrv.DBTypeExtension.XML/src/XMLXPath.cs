/*
 * Splits a tagged query string such as "XPATH_UPD<TAG># /a/b" into three parts: the bare XPath
 * expression, the kind of XML node it targets, and the operation to perform. The constructor does
 * all the parsing once through SetXPath, and the three read-only properties then expose the
 * results. An input with no recognised tag leaves the defaults in place: an empty path,
 * eXPATH_NONE and eSelect.
 */
using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeExtension.XML
{
    public class XMLXPath
    {

        public enum E_XPathResultType
        {
            /// <summary>
            /// Value 0, so it is the default for _Type when no tag prefix matches.
            /// </summary>
            eXPATH_NONE
            ,eXPath_ATTR
            ,eXPath_TAG
            ,eXPath_SUBTAG
        }

        public enum E_XPathExecuteType
        {
            /// <summary>
            /// eSelect is also value 0, so an unrecognised input reports eSelect even though
            /// nothing was parsed.
            /// </summary>
            eSelect     //0
            ,eInsert    //1
            ,eUpdate    //2
            ,eDelete    //3
        }
        
        /// <summary>
        /// Starts empty and keeps that value when the input carries no known prefix.
        /// </summary>
        private string _XPath = String.Empty;
        private E_XPathResultType _Type;
        private E_XPathExecuteType _ExeType;



        /// <summary>
        /// Parses the XPATH String to create the XPATH Object.
        /// </summary>
        /// <param name="xpath">full xpath string</param>
        public XMLXPath(String xpath)
        {
            // A null argument throws NullReferenceException at the first ToUpper call inside
            // SetXPath.
            SetXPath(xpath);
        }


        /// <summary>
        /// Matches the input against fifteen prefixes without regard to letter case. Each branch
        /// removes exactly as many characters as its prefix has, then strips leading whitespace. No
        /// prefix is the start of another, so the order of the checks does not change the result.
        /// </summary>
        private void SetXPath(String xP)
        {
            // The bare "XPATH<...>#" forms with no operation word are read as selects, the same as
            // "XPATH_SEL<...>#".
            if (xP.ToUpper().StartsWith("XPATH<ATTR>#"))
            {
                // 12 is the length of "XPATH<ATTR>#". The original text after it is kept, so its
                // case is unchanged; only the comparison uses the upper-cased copy.
                _XPath = xP.Remove(0, 12);
                // Only leading whitespace is removed, so trailing spaces stay part of the path.
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_ATTR;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_SEL<ATTR>#"))
            {
                _XPath = xP.Remove(0, 16);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_ATTR;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_ADD<ATTR>#"))
            {
                _XPath = xP.Remove(0, 16);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_ATTR;
                _ExeType = E_XPathExecuteType.eInsert;
            }
            else if (xP.ToUpper().StartsWith("XPATH_UPD<ATTR>#"))
            {
                _XPath = xP.Remove(0, 16);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_ATTR;
                _ExeType = E_XPathExecuteType.eUpdate;
            }
            else if (xP.ToUpper().StartsWith("XPATH_DEL<ATTR>#"))
            {
                _XPath = xP.Remove(0, 16);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_ATTR;
                _ExeType = E_XPathExecuteType.eDelete;
            }
            else if (xP.ToUpper().StartsWith("XPATH<TAG>#"))
            {
                _XPath = xP.Remove(0, 11);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_TAG;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_SEL<TAG>#"))
            {
                _XPath = xP.Remove(0, 15);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_TAG;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_ADD<TAG>#"))
            {
                // Example: "xpath_add<tag>#  /root/item" drops 15 characters, leaving "
                // /root/item"; TrimStart turns that into "/root/item", with eXPath_TAG and
                // eInsert.
                _XPath = xP.Remove(0, 15);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_TAG;
                _ExeType = E_XPathExecuteType.eInsert;
            }
            else if (xP.ToUpper().StartsWith("XPATH_UPD<TAG>#"))
            {
                _XPath = xP.Remove(0, 15);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_TAG;
                _ExeType = E_XPathExecuteType.eUpdate;
            }
            else if (xP.ToUpper().StartsWith("XPATH_DEL<TAG>#"))
            {
                _XPath = xP.Remove(0, 15);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_TAG;
                _ExeType = E_XPathExecuteType.eDelete;
            }
            else if (xP.ToUpper().StartsWith("XPATH<SUBTAG>#"))
            {
                _XPath = xP.Remove(0, 14);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_SUBTAG;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_SEL<SUBTAG>#"))
            {
                _XPath = xP.Remove(0, 18);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_SUBTAG;
                _ExeType = E_XPathExecuteType.eSelect;
            }
            else if (xP.ToUpper().StartsWith("XPATH_ADD<SUBTAG>#"))
            {
                _XPath = xP.Remove(0, 18);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_SUBTAG;
                _ExeType = E_XPathExecuteType.eInsert;
            }
            else if (xP.ToUpper().StartsWith("XPATH_UPD<SUBTAG>#"))
            {
                _XPath = xP.Remove(0, 18);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_SUBTAG;
                _ExeType = E_XPathExecuteType.eUpdate;
            }
            else if (xP.ToUpper().StartsWith("XPATH_DEL<SUBTAG>#"))
            {
                _XPath = xP.Remove(0, 18);
                _XPath = _XPath.TrimStart();
                _Type = E_XPathResultType.eXPath_SUBTAG;
                _ExeType = E_XPathExecuteType.eDelete;
            }
        }


        /// <summary>
        /// Which kind of XML node the path addresses; eXPATH_NONE means the input was not
        /// recognised.
        /// </summary>
        public E_XPathResultType Type
        {
            get { return _Type; }
        }

        /// <summary>
        /// The operation taken from the SEL, ADD, UPD or DEL word in the prefix.
        /// </summary>
        public E_XPathExecuteType ExecuteType
        {
            get { return _ExeType; }
        }

        /// <summary>
        /// The path with its prefix and leading whitespace removed.
        /// </summary>
        public String XPath
        {
            get { return _XPath; }
        }
    }
}
