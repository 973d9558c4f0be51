namespace SymeZa.AirTunes.Server.PList
{
	public interface PLElement
	{
		string ElementName { get; }

		string ElementString { get; }

		void Parse(string value);
	}
}
