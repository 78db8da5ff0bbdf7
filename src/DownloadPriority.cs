/*
 * Priority levels, listed in ascending order from Low to High.
 */
namespace UDM.App;

public enum DownloadPriority
{
    Low,
    Normal,
    High
}
