namespace Ralvelia.Navigation
{
    /// <summary>
    /// Optional interface for controls that need to perform actions when navigated to
    /// </summary>
    public interface INavigatable
    {
        /// <summary>
        /// The parameter is null when navigation passes nothing.
        /// </summary>
        void OnNavigatedTo(object? parameter);
    }
}
