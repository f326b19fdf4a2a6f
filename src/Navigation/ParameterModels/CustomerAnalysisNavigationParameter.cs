namespace Ralvelia.Navigation.ParameterModels
{
    /// <summary>
    /// Despite the comment, required forces a non-null phone at construction.
    /// </summary>
    public class CustomerAnalysisNavigationParameter
    {
        // Khách hàng xem chi tiết (có thể null nếu chưa chọn)
        public required string PhoneCustomer { get; set; }
    }
}
