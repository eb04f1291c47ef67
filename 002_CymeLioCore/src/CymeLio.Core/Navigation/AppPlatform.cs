/*
 * Values start at 1, so the default zero matches no platform.
 */
namespace CymeLio.Core.Navigation;

public enum AppPlatform
{
    Mobile = 1,
    Wpf = 2
}
