/*
 * Declares eight internal launcher states; Checking, listed first, is the default value.
 */
namespace CylaVik;

internal enum Stage
{
    Checking,
    NotInstalled,
    Updating,
    Ready,
    Offline,
    Playing,
    Outdated,
    Failed
}
