/*
 * Supplies a new DiffieHellmanPrx instance on each Create call.
 */
using Proxy.Mono.Transport.Security;

namespace MacHost
{
	public class DiffieHellmanPrxFactory : IDiffieHellmanPrxFactory
	{
		public IDiffieHellmanPrx Create()
		{
			return new DiffieHellmanPrx();
		}
	}
}
