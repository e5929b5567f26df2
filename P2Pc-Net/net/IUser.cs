/*
 * Declares a known user: nickname, certificate and RSA key, plus routing where addRoute records a
 * node with a hop count and the best route is exposed.
 */
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;

namespace P2Pc.net
{
	/// <summary>
	/// Summary description for IUser.
	/// </summary>
	public interface IUser: IAbstractNetInfo
	{
		void addRoute(CNode pRouteOver, uint pHops);
		CNode PBestRoute{get;}
		uint PBestRouteHops{get;}
		string PNick{get;}
		bool PbGCMPending{get;set;}
		Mono.Security.Cryptography.RSAManaged PRSAM{get;}
		Mono.Security.X509.X509Certificate PCert{get;set;}
	}
}
