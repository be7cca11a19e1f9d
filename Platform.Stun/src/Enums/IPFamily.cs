/*
 * Address-family codes 0x01 for IPv4 and 0x02 for IPv6, as STUN address attributes carry them.
 */
namespace Platform.Stun.Enums;
enum IPFamily
{
    IPv4 = 0x01,
    IPv6 = 0x02
}
