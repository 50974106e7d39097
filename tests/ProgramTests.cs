/*
 * Runs command-line tools in a scratch directory and checks their output and the files they leave,
 * then checks the equality rules of PasswordHash, RsaKey and DsaKey in process.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using RALLAVIO.Security.Cryptography.Asymmetric;
using RALLAVIO.Security.Cryptography.DigitalSignature;
using RALLAVIO.Security.Cryptography.Hash;
using Xunit;

public class ProgramTests
{
	const string CryptoGen = "RALLAVIO.CryptoGen.exe";

	[Fact]
	public void CryptoGenWritesKeysEncryptsDecryptsSignsAndVerifies()
	{
		using (TempDir dir = new TempDir())
		{
			// The second argument names the output: a symmetric key goes to name.key, and a pair
			// goes to name.keys plus name.pubkey.
			dir.Mono(CryptoGen, "key", "sym", "rij");
			dir.Mono(CryptoGen, "key", "pair", "rsa");
			dir.Mono(CryptoGen, "key", "sig", "dsa");
			foreach (string file in new[] { "sym.key", "pair.keys", "pair.pubkey", "sig.keys", "sig.pubkey" })
				Assert.True(File.Exists(dir[file]), file);

			// Trimmed because the tool's output ends with a line break.
			string encrypted = dir.Mono(CryptoGen, "encrypt", "sym.key", "rij", "hello world").Trim();
			Assert.NotEqual("hello world", encrypted);
			Assert.Equal("hello world", dir.Mono(CryptoGen, "decrypt", "sym.key", "rij", encrypted).Trim());

			encrypted = dir.Mono(CryptoGen, "encrypt", "pair.pubkey", "rsa", "secret text").Trim();
			// Encrypts with the public key file and decrypts with the full pair.
			Assert.Equal("secret text", dir.Mono(CryptoGen, "decrypt", "pair.keys", "rsa", encrypted).Trim());

			string signature = dir.Mono(CryptoGen, "sign", "sig.keys", "dsa", "signed text").Trim();
			Assert.Equal("VERIFIED: Signatures match.", dir.Mono(CryptoGen, "verify", "sig.pubkey", "dsa", "signed text", signature).Trim());
			// The same signature must fail for different text.
			Assert.Equal("FAILED: Signatures do not match.", dir.Mono(CryptoGen, "verify", "sig.pubkey", "dsa", "other text", signature).Trim());

			// A missing key file is reported on standard output, not by a failing run.
			Assert.Equal("File does not exist: missing.key", dir.Mono(CryptoGen, "encrypt", "missing.key", "rij", "x").Trim());
		}
	}

	[Fact]
	public void SmartLauncherMovesPendingUpdatesAndStartsTheProgram()
	{
		using (TempDir dir = new TempDir())
		{
			dir.Write("a.new", "A");
			dir.Write("b.new", "B");
			dir.Write("b.dll", "old");
			// The middle update's source doesn't exist, so only that one should be marked failed,
			// and the third replaces an existing b.dll.
			dir.Write("pending.xml", string.Format(
				"<updates><update src=\"{0}\" trg=\"{1}\"/><update src=\"{2}\" trg=\"{3}\"/><update src=\"{4}\" trg=\"{5}\"/></updates>",
				dir["a.new"], dir["a.dll"], dir["missing.new"], dir["c.dll"], dir["b.new"], dir["b.dll"]));
			// The script appends each argument it gets as a line to args.txt, so the test can see
			// what the launcher passed on.
			string program = dir.Script("host.sh", "for a in \"$@\"; do echo \"$a\" >> \"" + dir["args.txt"] + "\"; done");

			dir.Mono("SmartLauncher.exe", program, "10", "pending.xml", "processed.xml", "one arg", "smart_client_restarted");

			Assert.Equal("A", File.ReadAllText(dir["a.dll"]));
			Assert.Equal("B", File.ReadAllText(dir["b.dll"]));
			Assert.False(File.Exists(dir["a.new"]));
			XmlDocument processed = new XmlDocument();
			processed.Load(dir["processed.xml"]);
			XmlNodeList updates = processed.SelectNodes("//update/@status");
			Assert.Equal(new[] { "succeeded", "failed", "succeeded" }, new[] { updates[0].Value, updates[1].Value, updates[2].Value });
			// The launched program runs on its own, so the test polls for up to about five seconds
			// and then waits a little more for both lines.
			for (int i = 0; i < 50 && !File.Exists(dir["args.txt"]); i++)
				System.Threading.Thread.Sleep(100);
			System.Threading.Thread.Sleep(200);
			// Only the arguments after processed.xml reach the program.
			Assert.Equal(new[] { "one arg", "smart_client_restarted" }, File.ReadAllLines(dir["args.txt"]));
		}
	}

	[Fact]
	public void PasswordHashIsEqualForTheSamePasswordOnly()
	{
		Assert.True(new PasswordHash("s3cret") == new PasswordHash("s3cret"));
		// A PasswordHash also compares equal to the Hash value of one made from the same password.
		Assert.True(new PasswordHash("s3cret") == new PasswordHash("s3cret").Hash);
		Assert.True(new PasswordHash("s3cret") != new PasswordHash("other"));
	}

	[Fact]
	public void KeysCompareByTheirParametersAndWithNull()
	{
		RSAParameters rsa = new RSACryptoServiceProvider(512).ExportParameters(true);
		RsaKey rsaKey = new RsaKey(rsa), rsaNull = null;
		Assert.True(rsaKey == new RsaKey(rsa));
		Assert.True(rsaNull == null);
		// Comparing with null on either side gives false for a non-null key.
		Assert.False(rsaKey == null || null == rsaKey);
		Assert.False(rsaKey.Equals(null) || rsaKey.Equals("key"));
		// A separate but equal instance is found in a HashSet, so GetHashCode must agree with
		// Equals.
		Assert.Contains(new RsaKey(rsa), new HashSet<RsaKey> { rsaKey });

		DSAParameters dsa = new DSACryptoServiceProvider(512).ExportParameters(true);
		DsaKey dsaKey = new DsaKey(dsa), dsaNull = null;
		Assert.True(dsaNull == null);
		Assert.True(dsaKey != null && null != dsaKey);
		Assert.False(dsaKey.Equals(null) || dsaKey.Equals("key"));
		Assert.Contains(new DsaKey(dsa), new HashSet<DsaKey> { dsaKey });
	}
}
