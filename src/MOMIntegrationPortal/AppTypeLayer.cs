/*
 * Plain data node; layers chain through ChildAppType into a singly linked hierarchy.
 */
namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	/// <summary>
	/// 应用类型的一层,ChildAppType是它的下一层(没有时为null)
	/// </summary>
	public class AppTypeLayer
	{
		public string AppType;
		public string AppTypeName;
		public AppTypeLayer ChildAppType;
	}
}
