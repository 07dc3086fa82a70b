namespace SelsaRo.AIF.MOM.Common.Error
{
	/// <summary>
	/// SQL Server的错误号
	/// </summary>
	public class SQLErrorCodes
	{
		//违反UNIQUE或PRIMARY KEY约束
		public const int UNIQUE = 2627;
		//违反FOREIGN KEY约束
		public const int FOREIGN_KEY = 547;
	}
}
