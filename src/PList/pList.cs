/*
 * Models property-list values and renders them as plist XML text. Each type writes its own tag in
 * ToString. The array and dictionary call ToString on their children and indent the result through
 * Utilities.IndentAllLines, so nested values produce nested XML. Only PLData can be filled from
 * text through Parse; the other types throw PListException and are built with constructors and
 * Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLData : PLElement
	{
		private byte[] mData;

		public PLData()
		{
			mData = new byte[] { };
		}

		public PLData(byte[] data)
		{
			mData = data;
		}

		#region PLData Members

		public byte[] Data
		{
			get
			{
				return mData;
			}
			set
			{
				mData = value;
			}
		}

		#endregion

		#region PLAnalyzableElement Members

		public override string ToString()
		{
			// InsertLineBreaks wraps the base64 text every 76 characters.
			string encodedStr = Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks);
			string output = "<data>" + Environment.NewLine + encodedStr + "</data>";

			return output;
		}

		public string ElementName => "data";

		public string ElementString => Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks);

		public void Parse(string value)
		{
			// value must be valid base64; otherwise Convert throws FormatException and mData keeps
			// its old bytes.
			mData = Convert.FromBase64String(value);
		}

		#endregion
	}

	public class PLArray : PLElement, IEnumerable<PLElement>
	{
		private List<PLElement> mList;

		public PLArray()
		{
			mList = new List<PLElement>();
		}

		#region PLArray Members

		public void Add(PLElement element)
		{
			mList.Add(element);
		}

		/// <summary>
		/// Read-only access; an index outside 0..Count-1 throws ArgumentOutOfRangeException.
		/// </summary>
		public PLElement this[int key] => mList[key];

		#endregion

		#region PLAnalyzableElement Members

		public override string ToString()
		{
			string output = string.Empty;

			foreach (PLElement el in mList)
			{
				// Every child, nested containers included, is followed by a newline before the
				// whole block is indented.
				output += el.ToString();
				output += Environment.NewLine;
			}

			output = "<array>" + Environment.NewLine + Utilities.IndentAllLines(output) + "</array>";

			return output;
		}

		public string ElementName => "array";

		public string ElementString => null;

		public void Parse(string value)
		{
			throw new PListException("Cannot parse an array!");
		}

		#endregion

		#region IEnumerable<PLElement> Members

		/// <summary>
		/// Yields from the live list, so adding elements during enumeration throws
		/// InvalidOperationException.
		/// </summary>
		public IEnumerator<PLElement> GetEnumerator()
		{
			foreach (PLElement el in mList)
			{
				yield return el;
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}

	public class PLDictionary : PLElement, IEnumerable<KeyValuePair<string, PLElement>>
	{
		/// <summary>
		/// Sorted storage makes ToString and enumeration emit keys in the default string comparer's
		/// order, whatever the insertion order.
		/// </summary>
		private SortedDictionary<string, PLElement> mDictionary;

		public PLDictionary()
		{
			mDictionary = new SortedDictionary<string, PLElement>();
		}

		#region PLDictionary Members

		public void Add(string key, PLElement element)
		{
			// A duplicate key throws ArgumentException rather than replacing the value.
			mDictionary.Add(key, element);
		}

		/// <summary>
		/// A missing key throws KeyNotFoundException, so check ContainsKey first for optional
		/// entries.
		/// </summary>
		public PLElement this[string key] => mDictionary[key];

		public bool ContainsKey(string key)
		{
			return mDictionary.ContainsKey(key);
		}

		#endregion

		#region PLAnalyzableElement Members

		public override string ToString()
		{
			string output = string.Empty;
			foreach (KeyValuePair<string, PLElement> kvp in mDictionary)
			{
				output = output + "<key>" + kvp.Key + "</key>";
				output += Environment.NewLine;
				output += kvp.Value.ToString();
				output += Environment.NewLine;
			}

			output = "<dict>" + Environment.NewLine + Utilities.IndentAllLines(output) + "</dict>";

			return output;
		}

		public string ElementName => "dict";

		public string ElementString => null;

		public void Parse(string value)
		{
			throw new PListException("Cannot parse a dictionary!");
		}

		#endregion

		#region IEnumerable<KeyValuePair<string,PLElement>> Members

		public IEnumerator<KeyValuePair<string, PLElement>> GetEnumerator()
		{
			foreach (KeyValuePair<string, PLElement> kvp in mDictionary)
			{
				yield return kvp;
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}

	public class PLBoolean : PLElement
	{
		private bool mBool;

		public PLBoolean()
		{
			mBool = false;
		}

		public PLBoolean(bool boolean)
		{
			mBool = boolean;
		}

		#region PLBoolean Members

		public bool Boolean
		{
			get
			{
				return mBool;
			}
			set
			{
				mBool = value;
			}
		}

		#endregion

		#region PLElement Members

		public override string ToString()
		{
			if (mBool)
			{
				return "<true />";
			}
			return "<false />";
		}

		/// <summary>
		/// The value lives in the tag name itself, a self-closing true or false element, which is
		/// why ElementString is null.
		/// </summary>
		public string ElementName => mBool ? "true" : "false";

		public string ElementString => null;

		public void Parse(string value)
		{
			// Booleans are set through the constructor or the Boolean property instead.
			throw new PListException("Cannot parse a boolean!");
		}

		#endregion
	}
}
