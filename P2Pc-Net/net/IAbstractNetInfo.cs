namespace P2Pc.net
{
	/// <summary>
	/// common interface of all NetInfos (channels, links, nodes and users)
	/// </summary>
	public interface IAbstractNetInfo
	{
	}
}
