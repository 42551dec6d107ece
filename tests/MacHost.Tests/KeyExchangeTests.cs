using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Xunit;

namespace MacHost.Tests
{
	public class KeyExchangeTests
	{
		// RFC 3526 group 14 (2048 bits), generator 2.
		static readonly string P = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";

		static BigInteger Big (string hex) => BigInteger.Parse ("0" + hex, System.Globalization.NumberStyles.HexNumber);

		// The peer's side, in its own code: a = random, A = 2^a mod p; secret = B^a mod p.
		static (string line, Func<string, string> fingerprint) PeerSide ()
		{
			var p = Big (P);
			var a = new BigInteger (RandomNumberGenerator.GetBytes (32), isUnsigned: true);
			var A = BigInteger.ModPow (2, a, p);
			string line = $"dh {P} 02 {Convert.ToHexString (A.ToByteArray (isUnsigned: true, isBigEndian: true))}";
			return (line, hostPublic => {
				var secret = BigInteger.ModPow (Big (hostPublic), a, p).ToByteArray (isUnsigned: true, isBigEndian: true);
				secret = new byte[256 - secret.Length].Concat (secret).ToArray ();
				return Convert.ToHexString (SHA256.HashData (secret).Take (8).ToArray ());
			});
		}

		[Fact]
		public void EveryGatewayLinkAgreesOnTheSecret ()
		{
			using (var gw1 = new LoopbackGateway ("GW1"))
			using (var gw2 = new LoopbackGateway ("GW2"))
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{gw1.Port},127.0.0.1;TCP,{gw2.Port},127.0.0.1");
				var (input, output) = app.Open ("-a", AppProcess.Bundle, "-n", "--args", "-debug");
				foreach (var gw in new[] { gw1, gw2 }) {
					gw.WaitFor ("host ");
					var (line, fingerprint) = PeerSide ();
					gw.Send (line);
					var answer = gw.WaitFor ("dh ").Split ('\n').First (l => l.StartsWith ("dh ")).Split (' ');
					Assert.Equal (fingerprint (answer [1]), answer [2]);
				}
				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (output, "app: terminated");
			}
		}

		[Fact]
		public void ARejectedKeyRefusesOnlyThatLink ()
		{
			using (var bad = new LoopbackGateway ("BAD"))
			using (var good = new LoopbackGateway ("GOOD"))
			using (var shortOffer = new LoopbackGateway ("SHORT"))
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{bad.Port},127.0.0.1;TCP,{good.Port},127.0.0.1;TCP,{shortOffer.Port},127.0.0.1");
				var (input, output) = app.Open ("-a", AppProcess.Bundle, "-n", "--args", "-debug");
				bad.WaitFor ("host ");
				good.WaitFor ("host ");
				shortOffer.WaitFor ("host ");
				bad.Send ($"dh {P} 02 -");
				shortOffer.Send ($"dh {P} 02");
				Assert.Contains ("dh-error Cannot get the premaster secret.\n(closed)", bad.WaitFor ("(closed)"));
				Assert.Contains ("dh-error Expected p, g and a public key.\n(closed)", shortOffer.WaitFor ("(closed)"));
				Assert.Contains ("Key exchange with gateway 127.0.0.1 failed: Cannot get the premaster secret.", app.Log);
				var (line, fingerprint) = PeerSide ();
				good.Send (line);
				var answer = good.WaitFor ("dh ").Split ('\n').First (l => l.StartsWith ("dh ")).Split (' ');
				Assert.Equal (fingerprint (answer [1]), answer [2]);
				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (output, "app: terminated");
			}
		}

		[Fact]
		public void SessionsNeedInitAndTwoSidesAgree ()
		{
			var p = Convert.FromHexString (P);
			var g = new byte[] { 2 };
			using (var dh = new DiffieHellmanPrx ()) {
				Assert.Equal ("Session is not initialized.", Assert.Throws<Exception> (() => dh.CreateKeyExchange ()).Message);
				Assert.Equal ("Session is not initialized.", Assert.Throws<Exception> (() => dh.DecryptKeyExchange (new byte[] { 5 })).Message);
				Assert.False (dh.Init (new byte[0], g, 256));
				Assert.False (dh.Init (p, new byte[] { 0 }, 256));
			}
			using (var host = new DiffieHellmanPrx ())
			using (var peer = new DiffieHellmanPrx ()) {
				Assert.True (host.Init (p, g, 256));
				Assert.True (peer.Init (p, g, 256));
				var hostPublic = host.CreateKeyExchange ();
				var peerPublic = peer.CreateKeyExchange ();
				Assert.Equal (256, hostPublic.Length);
				Assert.NotEqual (hostPublic, peerPublic);
				Assert.Equal (host.DecryptKeyExchange (peerPublic), peer.DecryptKeyExchange (hostPublic));
				host.Dispose ();
				host.Dispose ();
				Assert.Throws<Exception> (() => host.CreateKeyExchange ());
			}
		}
	}
}
