/*
 * Resolves the namespace prefixes that an XPath expression uses to the URIs that a schema document
 * declares for them, and returns the result as a prefix-to-URI table.
 */
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace SelsaRo.AIF.MOM.Common.XPath
{
	public class NamespaceUtil
	{
		/// <summary>
		/// XPath中用到的名称空间前缀,及Schema为这些前缀声明的名称空间(前缀 -> URI)
		/// </summary>
		public static Hashtable QueryScalarWithExpression(string sSchemaXml, string sXPath)
		{
			XmlDocument xmlSchema = new XmlDocument();
			xmlSchema.LoadXml(sSchemaXml);
			Hashtable htNameSpaces = new Hashtable();
			// The lookahead rejects a name followed by "::", so for "/ns:Order/child::x" only "ns"
			// is found. For each prefix, the first element in document order that declares
			// xmlns:prefix wins. A prefix that no element declares is left out of the table, and a
			// repeated prefix only writes the same entry again.
			foreach(Match oMatch in Regex.Matches(sXPath, @"([A-Za-z_][\w.\-]*):(?!:)"))
			{
				string sPrefix = oMatch.Groups[1].Value;
				foreach(XmlElement xmlElement in xmlSchema.GetElementsByTagName("*"))
				{
					XmlAttribute xmlDeclare = xmlElement.GetAttributeNode("xmlns:" + sPrefix);
					if(xmlDeclare != null)
					{
						htNameSpaces[sPrefix] = xmlDeclare.Value;
						break;
					}
				}
			}
			return htNameSpaces;
		}
	}
}
