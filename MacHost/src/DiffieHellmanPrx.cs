/*
 * Wraps a native Diffie-Hellman session in the libprxopenssl library, which is reached through an
 * integer handle. Init creates the session from p, g and l. CreateKeyExchange and
 * DecryptKeyExchange each call the native function twice: first with no buffer to learn the size
 * needed, then with a buffer of that size. Each returns only the bytes actually written. Dispose
 * destroys the native session and resets the handle, after which both exchange methods throw.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MacHost
{
	public class DiffieHellmanPrx: IDisposable, Proxy.Mono.Transport.Security.IDiffieHellmanPrx
	{
		[DllImport("libprxopenssl")]
		public static extern int prxopensll_dh_create(ref int dh_session_id, byte[] p, int p_size, byte[] g, int g_size, int l);
	
		[DllImport("libprxopenssl")]
		public static extern int prxopensll_dh_create_key_exchange(int dh_session_id, byte[] public_key_buf, int public_key_buf_size, ref int public_key_size);

		[DllImport("libprxopenssl")]
		public static extern int prxopensll_dh_decrypt_key_exchange(int dh_session_id, byte[] peer_public_key, int peer_public_key_size, byte[] pre_master_secret_buf,
			int pre_master_secret_buf_size, ref int pre_master_secret_size);

		[DllImport("libprxopenssl")]
		public static extern int prxopensll_dh_destroy(int dh_session_id);


		public const int WRONG_DH_SESSION = -1;

		public enum prxopenssl_errors {
			PRXOPENSSL_SUCCESS = 0,
			PRXOPENSSL_ERR_SYSTEM = 1000 + 1,
			PRXOPENSSL_ERR_NO_SESSION = 1000 + 2,
			PRXOPENSSL_ERR_BUFFER = 1000 + 3,
			PRXOPENSSL_BAD_PARAMS = 1000 + 4
		};

		/// <summary>
		/// Handle of the native session; WRONG_DH_SESSION means there is none, which holds before a
		/// successful Init and after Dispose.
		/// </summary>
		private int DhSessionId = WRONG_DH_SESSION;

		public DiffieHellmanPrx()
		{
		}

		public bool Init(byte[] p, byte[] g, int l) {
			// Succeeds only when the native call returns zero and has also written a handle other
			// than WRONG_DH_SESSION.
			int res = prxopensll_dh_create(ref DhSessionId, p, p.Length, g, g.Length, l);
			if ((res != 0) || (DhSessionId == WRONG_DH_SESSION))
				return false;
			return true;
		}

		public byte[] CreateKeyExchange()
		{
			if (DhSessionId == WRONG_DH_SESSION)
				throw new Exception("Session is not initialized.");
			int pub_key_size = 0;
			// Size query: with a null buffer the native call is expected to answer
			// PRXOPENSSL_ERR_BUFFER and set pub_key_size, so any other result counts as failure.
			int res = prxopensll_dh_create_key_exchange(DhSessionId, null, 0, ref pub_key_size);
			if ((res != (int)prxopenssl_errors.PRXOPENSSL_ERR_BUFFER) || (pub_key_size <= 0))
				throw new Exception("Cannot get the public key size.");
			var pub_key = new byte[pub_key_size];
			res = prxopensll_dh_create_key_exchange(DhSessionId, pub_key, pub_key_size, ref pub_key_size);
			if ((res != 0) || (pub_key_size <= 0))
				throw new Exception("Cannot get the public key.");
			// The second call can report fewer bytes than the buffer holds, so only that many are
			// copied out.
			return pub_key.Take(pub_key_size).ToArray();
		}

		public byte[] DecryptKeyExchange(byte[] keyEx)
		{
			if (DhSessionId == WRONG_DH_SESSION)
				throw new Exception("Session is not initialized.");
			int pre_master_secret_size = 0;
			// Same two-step size query as for the public key; the peer key is passed only on the
			// second call.
			int res = prxopensll_dh_decrypt_key_exchange(DhSessionId, null, 0, null, 0, ref pre_master_secret_size);
			if ((res != (int)prxopenssl_errors.PRXOPENSSL_ERR_BUFFER) || (pre_master_secret_size <= 0))
				throw new Exception("Cannot get the premaster secret size.");
			var pre_master_secret = new byte[pre_master_secret_size];
			res = prxopensll_dh_decrypt_key_exchange(DhSessionId, keyEx, keyEx.Length, pre_master_secret, pre_master_secret_size, ref pre_master_secret_size);
			if ((res != 0) || (pre_master_secret_size <= 0))
				throw new Exception("Cannot get the premaster secret.");
			return pre_master_secret.Take(pre_master_secret_size).ToArray();
		}

		public void Dispose()
		{
			// The guard means repeated Dispose calls destroy the native session just once.
			if (DhSessionId != WRONG_DH_SESSION)
			{
				prxopensll_dh_destroy(DhSessionId);
				DhSessionId = WRONG_DH_SESSION;
			}
		}
	}
}
