/*
 * Enumerates three support choices: continue free, maybe later, and supported.
 */
namespace TViewAlertsCopier;

internal enum SupportChoice
{
    ContinueFree,
    MaybeLater,
    Supported
}
