using System;
using System.Collections.Generic;
using System.Globalization;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// One request: the request line (method, URI, RTSP/1.0), its headers up to the empty line,
	/// and a body of Content-Length bytes.
	/// </summary>
	internal class RtspRequest
	{
		public RtspRequest(StreamLineReader reader)
		{
			string[] requestLine = reader.ReadLine().Split(' ');
			mMethod = requestLine[0];
			mUri = requestLine.Length > 1 ? requestLine[1] : string.Empty;

			string line;

			while ((line = reader.ReadLine()).Length > 0)
			{
				int index = line.IndexOf(':');

				if (index > 0)
				{
					mHeaders[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
				}
			}

			string contentLength = GetHeaderValue("Content-Length");
			int bodyLength = contentLength == null ? 0 : int.Parse(contentLength, CultureInfo.InvariantCulture);

			// The body is read past, so that the next request starts where it should.
			if (bodyLength > 0)
			{
				reader.ReadBytes(bodyLength);
			}
		}

		public string Method => mMethod;

		public string Uri => mUri;

		public string GetHeaderValue(string name)
		{
			string value;
			return mHeaders.TryGetValue(name, out value) ? value : null;
		}

		private string mMethod;

		private string mUri;

		private Dictionary<string, string> mHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}
}
