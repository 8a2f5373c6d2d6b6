// Stand-in for Rebex (not the vendor's library): the programs hand the library its licence key at
// start. The stand-in components check no key, so it is only kept.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}
