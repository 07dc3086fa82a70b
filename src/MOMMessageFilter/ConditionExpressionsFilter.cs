/*
 * Holds a condition-expression filter as an object tree (expression, script, interpreter, XPath
 * text and namespaces) and converts it from and to its XML form. Init reads a filter document into
 * Expression, and ToXmlNode writes Expression back as an element shaped the same way, so a filter
 * read by Init writes back to equivalent XML. Each level of the tree can stop early: no
 * Expression, an Expression with no Script, or a Script with no XPath. Both methods handle each of
 * these cases.
 */
using System;
using System.Collections;
using System.Xml;

namespace SelsaRo.AIF.MOM.MOMMessageFilter
{
	/// <summary>
	/// 解释器类型
	/// </summary>
	public enum EnumInterpreterType
	{
		/// <summary>
		/// The only interpreter name that Init accepts in the Interpreter attribute.
		/// </summary>
		XPath
	}

	/// <summary>
	/// 过滤器的公共数据
	/// </summary>
	public class CommonDatas
	{
		public CommonDatas(object oDatas)
		{
		}
	}

	/// <summary>
	/// 脚本的解释器
	/// </summary>
	public class Interpreter
	{
		public EnumInterpreterType Type;
	}

	/// <summary>
	/// XPath脚本:表达式和它用到的名称空间(前缀 -> URI)
	/// </summary>
	public class XPath
	{
		public string Value;
		/// <summary>
		/// Maps a prefix string to a URI string. ToXmlNode casts both keys and values to string.
		/// </summary>
		public Hashtable NameSpaces;
	}

	/// <summary>
	/// 表达式的脚本:解释器和脚本本身(XPath时是XPath对象)
	/// </summary>
	public class ExpressionScript
	{
		public Interpreter Interpreter;
		/// <summary>
		/// Holds an XPath object when the XML has an XPath element, and null otherwise. ToXmlNode
		/// writes out only XPath values.
		/// </summary>
		public object Script;
	}

	/// <summary>
	/// 条件表达式,没有脚本时Script为null
	/// </summary>
	public class ConditionExpression
	{
		public ExpressionScript Script;
	}

	/// <summary>
	/// 条件表达式过滤器,XML格式:
	/// &lt;ConditionExpressionsFilter&gt;&lt;Expression&gt;&lt;Script Interpreter="XPath"&gt;
	///   &lt;XPath Value="/ns:Order"&gt;&lt;NameSpace Prefix="ns" Uri="urn:order"/&gt;&lt;/XPath&gt;
	/// &lt;/Script&gt;&lt;/Expression&gt;&lt;/ConditionExpressionsFilter&gt;
	/// </summary>
	public class ConditionExpressionsFilter
	{
		public ConditionExpression Expression;

		public ConditionExpressionsFilter(CommonDatas oDatas)
		{
		}

		/// <summary>
		/// 读取过滤表达式,读到时返回true
		/// </summary>
		public bool Init(XmlDocument xmlFilter)
		{
			XmlElement xmlRoot = xmlFilter.DocumentElement;
			// On false, Expression is not touched, so a value from an earlier Init stays. Only the
			// first Expression child is read.
			if(xmlRoot == null || xmlRoot.Name != "ConditionExpressionsFilter" || !(xmlRoot["Expression"] is XmlElement))
			{
				return false;
			}
			Expression = new ConditionExpression();
			XmlElement xmlScript = xmlRoot["Expression"]["Script"];
			if(xmlScript == null)
			{
				// An Expression element with no Script gives true with Expression.Script null,
				// which ToXmlNode writes back as an empty Expression element.
				return true;
			}
			Expression.Script = new ExpressionScript();
			Expression.Script.Interpreter = new Interpreter();
			// Enum.Parse throws ArgumentException when the attribute is missing (an empty string)
			// or names no member of EnumInterpreterType. That exception leaves Init, with
			// Expression already replaced and only partly filled.
			Expression.Script.Interpreter.Type = (EnumInterpreterType)Enum.Parse(typeof(EnumInterpreterType), xmlScript.GetAttribute("Interpreter"));
			XmlElement xmlXPath = xmlScript["XPath"];
			if(xmlXPath != null)
			{
				XPath xPath = new XPath();
				xPath.Value = xmlXPath.GetAttribute("Value");
				xPath.NameSpaces = new Hashtable();
				// GetElementsByTagName finds NameSpace elements at any depth under XPath. When a
				// prefix repeats, the last Uri wins.
				foreach(XmlElement xmlNameSpace in xmlXPath.GetElementsByTagName("NameSpace"))
				{
					xPath.NameSpaces[xmlNameSpace.GetAttribute("Prefix")] = xmlNameSpace.GetAttribute("Uri");
				}
				Expression.Script.Script = xPath;
			}
			return true;
		}

		/// <summary>
		/// 写出过滤表达式的XML
		/// </summary>
		public XmlNode ToXmlNode(XmlDocument xmlDoc)
		{
			// The element is created by xmlDoc but not appended to it, so the caller has to insert
			// the returned node.
			XmlElement xmlRoot = xmlDoc.CreateElement("ConditionExpressionsFilter");
			if(Expression == null)
			{
				return xmlRoot;
			}
			XmlElement xmlExpression = (XmlElement)xmlRoot.AppendChild(xmlDoc.CreateElement("Expression"));
			if(Expression.Script == null)
			{
				return xmlRoot;
			}
			XmlElement xmlScript = (XmlElement)xmlExpression.AppendChild(xmlDoc.CreateElement("Script"));
			// This needs Interpreter to be set whenever Script is set, as Init always does.
			xmlScript.SetAttribute("Interpreter", Expression.Script.Interpreter.Type.ToString());
			XPath xPath = Expression.Script.Script as XPath;
			if(xPath != null)
			{
				XmlElement xmlXPath = (XmlElement)xmlScript.AppendChild(xmlDoc.CreateElement("XPath"));
				xmlXPath.SetAttribute("Value", xPath.Value);
				// NameSpaces must not be null when an XPath is present. The order in which a
				// Hashtable is enumerated is not fixed, so the order of the NameSpace elements can
				// differ from their order in the input.
				foreach(DictionaryEntry oNameSpace in xPath.NameSpaces)
				{
					XmlElement xmlNameSpace = (XmlElement)xmlXPath.AppendChild(xmlDoc.CreateElement("NameSpace"));
					xmlNameSpace.SetAttribute("Prefix", (string)oNameSpace.Key);
					xmlNameSpace.SetAttribute("Uri", (string)oNameSpace.Value);
				}
			}
			return xmlRoot;
		}
	}
}
