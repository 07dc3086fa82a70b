namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	/// <summary>
	/// 集成平台Portal的会话接口
	/// </summary>
	public interface IMOMIntegrationPortal
	{
		/// <summary>
		/// Implemented by WebServiceBase.GetError, which looks up the second argument as a method
		/// name.
		/// </summary>
		string GetError(string sSessionID, string sErrorCodeToGetDetailInfo);
		string Login();
		void Logout(string sSessionID);
	}

	/// <summary>
	/// MOM基础设置
	/// </summary>
	public interface IMOMBaseSetting
	{
	}

	/// <summary>
	/// 系统集成
	/// </summary>
	public interface ISystemIntegration
	{
	}
}
