/*
 * Network classifications, numbered 0 (UdpBlocked) to 6 (Symmetric) by declaration order, so
 * reordering changes values.
 */
namespace Platform.Stun.Enums
{
    public enum NetworkType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric
    }
}
