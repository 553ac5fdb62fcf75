// Stand-in for the runtime that the maker's protected build injects into ZennoRix.THC, and for the
// two members of THCData and THCLogger that it adds. It is compiled into the library. Nothing here
// protects or decodes: the calls do nothing, and the resource table hands back each id as its text.
namespace EventHub
{
    internal static class dZVyyZqpwDuVFSQX4a
    {
        internal static void Aw0h9nozroaH2()
        {
        }
    }
}

namespace NativeBootstrap
{
    internal static class hkfgSqkB77ftGgQNwk
    {
        internal static void kLjw4iIsCLsZtxc4lksN0j()
        {
        }
    }
}

namespace ResourceLookup
{
    internal static class NPkfXBHToeD3vxxBHD
    {
        internal static object wAtMbFNcpZ(int a_id)
        {
            return a_id.ToString();
        }
    }
}

namespace ZennoRix.THC
{
    public partial class THCData
    {
        private static void k8PHXovjwgkw2nE7khB(THCData a_data)
        {
        }
    }

    public partial class THCLogger
    {
        private static void xBCXkwviDPEBBlnNQrd(THCLogger a_logger)
        {
        }
    }
}
