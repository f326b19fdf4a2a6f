/*
 * Identifies a Bluetooth printer by its id, device name and MAC address.
 */
namespace Ralvelia.Models
{
    public class JalnoroBluetoothPrinter
    {
        public int Id { get; set; }

        public string DeviceName { get; set; } = string.Empty;

        public string MacAddress { get; set; } = string.Empty;
    }
}
