/*
 * Reports only whether any network interface is up; true does not prove the internet is reachable.
 */
using System.Net.NetworkInformation;

namespace quadeZa.classes
{
    static class InternetConnectionCheck
    {
        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
