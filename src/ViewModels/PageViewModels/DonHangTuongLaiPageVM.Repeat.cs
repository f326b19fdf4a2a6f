namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DonHangTuongLaiPageVM
    {
        internal class MqttUserCredentials
        {
            public int uid { get; set; }
            public int foodyUid { get; set; }
            public string username { get; set; } = string.Empty;
        }
    }
}
