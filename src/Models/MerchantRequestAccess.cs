/*
 * A device's access request, and a granted result that adds status, role, permissions and a staff
 * id for a device id.
 */
using Ralvelia.Models.Enum;
using Ralvelia.Models.Enum.Converter;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models;

public class MerchantRequestAccess
{
    public string deviceId { get; set; } = string.Empty;
    public string deviceName { get; set; } = string.Empty;
    public string deviceModel { get; set; } = string.Empty;
    public string deviceType { get; set; } = string.Empty;
    public string staffName { get; set; } = string.Empty;
}

public class MerchantRequestAccessGranted
{
    public string deviceId { get; set; } = string.Empty;
    public string staffName { get; set; } = string.Empty;
    public MerchantDeviceStatus status { get; set; }
    
    public MerchantRoleName staffRole { get; set; }
    
    /// <summary>
    /// The permission strings are read through PermissionListEnumConverter, and the list starts
    /// empty.
    /// </summary>
    [JsonConverter(typeof(PermissionListEnumConverter))]
    public List<string> permissions { get; set; } = new();
    
    /// <summary>
    /// A nullable double here, unlike the int? merchantStaffId in
    /// RenewRestoOrderFromMerchantOrderRequest.
    /// </summary>
    public double? merchantStaffId { get; set; }
}
