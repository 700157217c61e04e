// Stand-in for the IPAddressRange package, which is not served here. It holds only the members
// that AbuseIPDBComponent calls: Parse of "address/prefix-length" text and Contains.
using System.Net;

namespace NetTools
{
    public class IPAddressRange
    {
        private readonly byte[] _network;
        private readonly int _prefixLength;

        private IPAddressRange(byte[] network, int prefixLength)
        {
            _network = network;
            _prefixLength = prefixLength;
        }

        public static IPAddressRange Parse(string range)
        {
            string[] parts = range.Split('/');
            return new IPAddressRange(IPAddress.Parse(parts[0]).GetAddressBytes(), int.Parse(parts[1]));
        }

        /// <summary>
        /// True when the address has the range's first prefix-length bits. An address of the other
        /// family is not contained.
        /// </summary>
        public bool Contains(IPAddress ipAddress)
        {
            byte[] address = ipAddress.GetAddressBytes();
            if (address.Length != _network.Length)
            {
                return false;
            }

            for (int bit = 0; bit < _prefixLength; bit++)
            {
                int mask = 0x80 >> (bit % 8);
                if ((address[bit / 8] & mask) != (_network[bit / 8] & mask))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
