using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// Checks RTSP Digest authorization against the configured password. Issued nonces live in one
	/// static set shared by all connections.
	/// </summary>
	internal class RtspAuthorizer
	{
		private RtspAuthorizer()
		{
		}

		private static string Password => Properties.Password;

		private static bool PasswordEnabled => Properties.PasswordEnabled;

		private static HashSet<string> mIssuedNonces = new HashSet<string>();

		public static bool IsRequestAuthorized(RtspRequest request)
		{
			if (!PasswordEnabled)
			{
				return true;
			}

			string authHeader = request.GetHeaderValue("Authorization");

			if (authHeader == null)
			{
				return false;
			}

			return IsAuthStringGood(authHeader, request.Method, request.Uri);
		}

		/// <summary>
		/// Returns null when no password is set, so callers must handle null. The realm here must
		/// match the "raop" used in the hash.
		/// </summary>
		public static Dictionary<string, string> GenerateUnauthorizedHeaders()
		{
			if (!PasswordEnabled)
			{
				return null;
			}

			string authHeader = string.Format(
				CultureInfo.InvariantCulture,
				"Digest realm=\"raop\", nonce=\"{0}\"",
				GenerateNonce()
			);

			return new Dictionary<string, string>
			{
				{"WWW-Authenticate", authHeader}
			};
		}

		private static string GenerateNonce()
		{
			// Nonce lengths are generally from 32-64 characters.
			int nonceLength = 40;

			const string set = "0123456789ABCDEF";

			StringBuilder nonce = new StringBuilder();

			byte[] randomBytes = new byte[nonceLength];

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(randomBytes);
			}

			for (int i = 0; i < nonceLength; i++)
			{
				// 256 divides evenly by 16, so each hex digit is equally likely. 40 random bytes
				// give 40 characters.
				nonce.Append(set[randomBytes[i] % set.Length]);
			}

			// Locked because the static set is shared across connection threads.
			lock (mIssuedNonces)
			{
				mIssuedNonces.Add(nonce.ToString());
			}

			return nonce.ToString();
		}

		public static bool IsAuthStringGood(string authString, string method, string uri)
		{
			const string digestStart = "Digest ";

			// Look for digest strings in the format:
			// Authorization: Digest username="BTUDPSimOB2AC", realm="raop", nonce="C020555AA8FDE665F4E3DB14F36B9D31", uri="rtsp://192.168.27.11/2834826492584678552", response="b0c596a45727ff9fba48c6b83b62514c"

			if (!authString.StartsWith(digestStart, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// Splits only on ", ". Fields joined by a comma without a space stay in one piece.
			string[] tearOffs = authString.Substring(digestStart.Length).Split(
				new[] { ", " },
				StringSplitOptions.RemoveEmptyEntries
			);

			// We've got a username="", realm="" etc. Break these out.

			Dictionary<string, string> keyValues = new Dictionary<string, string>();

			foreach (string tearOff in tearOffs)
			{
				int index = tearOff.IndexOf("=", StringComparison.OrdinalIgnoreCase);

				if (index == -1)
				{
					continue;
				}

				string authKey = tearOff.Substring(0, index);

				// Assumes key="value" and strips the key, '=' and both quotes. username="ab" is 13
				// long, so 13 - (8 + 3) = 2, read from index 10, gives ab. An empty "" value gives
				// 0 and is skipped.
				int length = tearOff.Length - (authKey.Length + 3);

				if (length <= 0)
				{
					continue;
				}

				string authValue = tearOff.Substring(authKey.Length + 2, length);

				// A repeated field name throws ArgumentException out of this method.
				keyValues.Add(authKey, authValue);
			}

			// Do we have everything we need?

			if (!keyValues.ContainsKey("username"))
			{
				return false;
			}

			if (!keyValues.ContainsKey("response"))
			{
				return false;
			}

			if (!keyValues.ContainsKey("nonce"))
			{
				return false;
			}

			// Only a nonce that this server gave in a challenge is taken.
			lock (mIssuedNonces)
			{
				if (!mIssuedNonces.Contains(keyValues["nonce"]))
				{
					return false;
				}
			}

			// If we're here, we have what we need.

			// Our formula is:
			// HASH1: MD5hash of data string [username, realm and password]
			// HASH2: MD5hash of Method [DESCRIBE, etc] and URL [rtsp://10.20.30.900/stream.mp3]
			// MD5(HASH1:server_nonce:HASH2)

			string strHash1 = string.Format(CultureInfo.InvariantCulture,
				"{0}:{1}:{2}",
				keyValues["username"],
				"raop",
				Password
				);

			// method and uri come from the request line, not from the uri field in the header.
			string strHash2 = string.Format(CultureInfo.InvariantCulture,
				"{0}:{1}",
				method,
				uri
				);

			string md5Hash1 = ComputeHash(strHash1);
			string md5Hash2 = ComputeHash(strHash2);

			// Generate the overall md5.

			string md5All = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}",
				md5Hash1,
				keyValues["nonce"],
				md5Hash2
			);

			// The response is compared ignoring case, because ComputeHash yields uppercase hex
			// while clients may send lowercase.
			string md5AllResult = ComputeHash(md5All);

			// Are the hashes the same?

			return string.Equals(md5AllResult, keyValues["response"], StringComparison.OrdinalIgnoreCase);
		}

		private static string ComputeHash(string str)
		{
			using MD5 md5 = MD5.Create();

			byte[] strBytes = Encoding.UTF8.GetBytes(str);

			byte[] hashBytes = md5.ComputeHash(strBytes);

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < hashBytes.Length; i++)
			{
				// X2 gives two uppercase hex digits per byte, which is 32 characters for the
				// 16-byte MD5.
				sb.Append(hashBytes[i].ToString("X2", CultureInfo.InvariantCulture));
			}

			return sb.ToString();
		}
	}
}
