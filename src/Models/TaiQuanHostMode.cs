namespace Ralvelia.Models
{
    /// <summary>
    /// The numbers are fixed, and 0 (FullTablet) is the default for an unset value.
    /// </summary>
    public enum TaiQuanHostMode
    {
        FullTablet = 0,         // Default - full experience
        SubAccountOrderList = 1, // Stripped to order list
        SubAccountBep = 2        // Stripped to kitchen/BEP
    }
}
