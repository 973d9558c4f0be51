namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// The four bytes that begin every packet: 0x80 (version 2), the marker bit with the payload
	/// type, then the sequence number, big-endian.
	/// </summary>
	internal class RtpHeader
	{
		public RtpHeader(bool marker, byte payloadType, ushort sequenceNumber)
		{
			mMarker = marker;
			mPayloadType = payloadType;
			mSequenceNumber = sequenceNumber;
		}

		public RtpHeader(byte[] packetData)
			: this((packetData[1] & 0x80) != 0, (byte)(packetData[1] & 0x7F), (ushort)((packetData[2] << 8) | packetData[3]))
		{
		}

		public byte[] PacketData
		{
			get {
				return new byte[] { 0x80, (byte)((mMarker ? 0x80 : 0) | mPayloadType), (byte)(mSequenceNumber >> 8), (byte)mSequenceNumber };
			}
		}

		public byte PayloadType { get { return mPayloadType; } }

		public ushort SequenceNumber { get { return mSequenceNumber; } }

		bool mMarker;
		byte mPayloadType;
		ushort mSequenceNumber;
	}
}
