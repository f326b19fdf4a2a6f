/*
 * Offers three disposal modes. None is the zero-valued member, so it is the default.
 */
namespace Ralvelia.Utils;

public enum DisposalMode
{
    None,
    All,
    Partial,
}
