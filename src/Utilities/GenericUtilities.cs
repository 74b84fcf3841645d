using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Brimerel.TriPlusII.Utilities
{
    public static class GenericUtilities
    {
        /// <summary>
        /// Returns the IPv4 unicast addresses of every interface that is up, loopback included.
        /// masks is filled with the subnet mask of each address, at the same index.
        /// </summary>
        public static List<IPAddress> GetAllNetworkIPAddresses(ref List<IPAddress> masks)
        {
            List<IPAddress> addresses = new List<IPAddress>();
            masks = new List<IPAddress>();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation information in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (information.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        addresses.Add(information.Address);
                        masks.Add(information.IPv4Mask);
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// True when both addresses lie in the subnet that mask describes.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress other, IPAddress mask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] otherBytes = other.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();
            if (addressBytes.Length != maskBytes.Length || otherBytes.Length != maskBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < maskBytes.Length; i++)
            {
                if ((addressBytes[i] & maskBytes[i]) != (otherBytes[i] & maskBytes[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The script text as the UTF-8 stream the driver loads scripts from.
        /// </summary>
        public static Stream ToTextStream(this string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }
    }
}
