/*
 * Holds a bus message parsed from XML in the constructor, so malformed XML throws there. ToXml
 * returns the XML text only after SetValidate has been called, and null before that.
 */
using System.Xml;

namespace SelsaRo.AIF.MOM.Common.MessageObjectModel
{
	/// <summary>
	/// 集成总线上的消息,由消息的XML构造
	/// </summary>
	public class MOMMessage
	{
		private XmlDocument __xmlMsg = new XmlDocument();
		private bool __bValidate = false;

		public MOMMessage(string sMsgXml)
		{
			__xmlMsg.LoadXml(sMsgXml);
		}

		/// <summary>
		/// 标记消息为有效
		/// </summary>
		public void SetValidate()
		{
			__bValidate = true;
		}

		/// <summary>
		/// 消息的XML;未标记为有效的消息返回null
		/// </summary>
		public string ToXml()
		{
			return __bValidate ? __xmlMsg.OuterXml : null;
		}
	}
}
