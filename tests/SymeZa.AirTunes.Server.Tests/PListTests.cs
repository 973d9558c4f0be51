using System;
using SymeZa.AirTunes.Server.PList;
using Xunit;

namespace SymeZa.AirTunes.Server.Tests
{
	public class PListTests
	{
		[Fact]
		public void NestedListsWriteIndentedXml()
		{
			PLArray array = new PLArray();
			array.Add(new PLBoolean(false));
			PLDictionary dictionary = new PLDictionary();
			dictionary.Add("b", array);
			dictionary.Add("a", new PLBoolean(true));

			string expected = string.Join(Environment.NewLine, "<dict>", "\t<key>a</key>", "\t<true />", "\t<key>b</key>", "\t<array>", "\t\t<false />", "\t</array>", "</dict>");
			Assert.Equal(expected, dictionary.ToString());
		}

		[Fact]
		public void DataParsesBase64AndContainersAndBooleansRefuseToParse()
		{
			PLData data = new PLData();
			data.Parse("AQID");
			Assert.Equal(new byte[] { 1, 2, 3 }, data.Data);
			Assert.Equal("<data>" + Environment.NewLine + "AQID</data>", data.ToString());

			Assert.Throws<PListException>(() => new PLArray().Parse(""));
			Assert.Throws<PListException>(() => new PLDictionary().Parse(""));
			Assert.Throws<PListException>(() => new PLBoolean().Parse("true"));
		}
	}
}
