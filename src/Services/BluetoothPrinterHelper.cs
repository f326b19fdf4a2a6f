/*
 * Sends raw bytes to a serial port that may be named loosely: by a COM name, a Bluetooth MAC
 * address or part of a device caption. SendBytesViaComPort resolves the name in stages.
 * NormalizeComPort extracts or cleans a COMn name, and ResolveSystemPortName maps it to the exact
 * name the OS currently lists. If that fails, FindComPortByMacOrName searches Plug and Play
 * devices through WMI. The last fallback is the only Bluetooth COM port, when exactly one exists.
 * Only ports present in SerialPort.GetPortNames at call time are used, and failures come back as
 * false or null after logging rather than as exceptions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Management;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    /// <summary>
    /// Helper class to interface with Bluetooth thermal printers via COM ports
    /// </summary>
    public static class BluetoothPrinterHelper
    {
        /// <summary>
        /// Send bytes via COM port (Bluetooth virtual COM port)
        /// </summary>
        /// <param name="comPortOrMac">COM port like "COM5" or MAC address like "35:50:01:02:D3:08"</param>
        /// <param name="data">Data to send to printer</param>
        /// <param name="baudRate">Baud rate for the connection</param>
        public static async Task<bool> SendBytesViaComPort(string comPortOrMac, byte[] data, int baudRate = 9600)
        {
            try
            {
                // A null or blank identifier, or null or empty data, returns false before any port
                // lookup.
                if (string.IsNullOrWhiteSpace(comPortOrMac) || data == null || data.Length == 0)
                {
                    return false;
                }

                // First, try as-is (might be COM port like "COM5:" or "COM7:")
                string? resolvedPort = NormalizeComPort(comPortOrMac);
                
                // If not a valid COM port, try to find by MAC or device name (may be null)
                if (!IsValidSerialPort(resolvedPort))
                {
                    // Example: "35:50:01:02:D3:08" normalizes to itself in upper case, which is
                    // not a listed port, so the WMI search runs; if it finds nothing, the earlier
                    // value is kept and checked again.
                    resolvedPort = FindComPortByMacOrName(comPortOrMac) ?? resolvedPort;
                    
                    // If still not valid, try to find any Bluetooth COM port that might be generic
                    if (!IsValidSerialPort(resolvedPort))
                    {
                        var bluetoothPorts = GetBluetoothComPorts();

                        // If unhandled, just use the only available bluetooth port
                        if (bluetoothPorts.Count == 1)
                        {
                            // With zero or several Bluetooth ports, no port is chosen and the send
                            // fails at the check below.
                            resolvedPort = bluetoothPorts[0];
                        }
                    }
                }

                // Each rejection path logs the ports the OS currently lists, in normalized form.
                if (!IsValidSerialPort(resolvedPort))
                {
                    // List available ports for debugging
                    var availablePorts = string.Join(", ", System.IO.Ports.SerialPort.GetPortNames().Select(NormalizeComPort));
                    System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] COM port not found. Available ports: {availablePorts}");
                    return false;
                }

                // Maps the normalized name back to the name exactly as GetPortNames lists it,
                // which is what SerialPort is opened with; a port that vanished since the check
                // above yields null here.
                var resolvedSystemPort = ResolveSystemPortName(resolvedPort);
                if (string.IsNullOrWhiteSpace(resolvedSystemPort))
                {
                    var availablePorts = string.Join(", ", System.IO.Ports.SerialPort.GetPortNames().Select(NormalizeComPort));
                    System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] COM port '{resolvedPort}' is not an available system serial port. Available ports: {availablePorts}");
                    return false;
                }

                System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] Sending {data.Length} bytes to {resolvedPort} (system port: {resolvedSystemPort})");

                // The blocking open, write and pause run on a pool thread; an exception inside is
                // rethrown by the await and turned into false by the outer catch.
                return await Task.Run(() =>
                {
                    var serialPort = new System.IO.Ports.SerialPort(resolvedSystemPort, baudRate);
                    // Write timeout is 10 seconds and read timeout 5 seconds, with no handshake
                    // and with DTR and RTS asserted while the port is open.
                    serialPort.WriteTimeout = 10000;
                    serialPort.ReadTimeout = 5000;
                    serialPort.Handshake = Handshake.None;
                    serialPort.DtrEnable = true;
                    serialPort.RtsEnable = true;

                    // The using block disposes the port even when Open or Write throws.
                    using (var port = serialPort)
                    {
                        port.Open();
                        port.Write(data, 0, data.Length);
                        // The 200 ms pause after Flush delays Close. Success means the write
                        // returned, since nothing is read back from the device.
                        port.BaseStream.Flush();
                        
                        // Give it time to process
                        System.Threading.Thread.Sleep(200);
                        
                        port.Close();
                        System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] Data sent successfully");
                        return true;
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] Error sending data: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Find COM port for a Bluetooth device by matching device name or MAC address in Windows Device Manager
        /// </summary>
        public static string? FindComPortByMacOrName(string macOrName)
        {
            try
            {
                // Ports the OS lists right now, normalized; a WMI caption naming a port outside
                // this set is ignored.
                var availablePorts = System.IO.Ports.SerialPort.GetPortNames()
                    .Select(NormalizeComPort)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Holds distinct matching ports in WMI enumeration order.
                var matchedPorts = new List<string>();

                // Use WMI to get device information
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%Bluetooth%' AND Caption LIKE '%COM%'"))
                {
                    // The query returns devices whose caption contains both "Bluetooth" and "COM",
                    // using WMI LIKE wildcards.
                    foreach (ManagementObject device in searcher.Get())
                    {
                        var caption = device["Caption"]?.ToString() ?? "";
                        var deviceId = device["DeviceID"]?.ToString() ?? "";
                        
                        // Try to match device name or MAC address
                        var searchString = macOrName.Replace(":", "").Replace("-", "").ToUpper();
                        // Two case-insensitive tests. The device id is searched for the identifier
                        // with ":" and "-" removed, so "35:50:01:02:D3:08" looks for
                        // "35500102D308". The caption is searched for the identifier as given.
                        if (deviceId.ToUpper().Contains(searchString) || caption.ToUpper().Contains(macOrName.ToUpper()))
                        {
                            // Extract COM port from caption (e.g., "POS-58 Printer (COM5)" -> "COM5")
                            var match = Regex.Match(caption, @"(COM\d+)");
                            if (match.Success)
                            {
                                var normalizedPort = NormalizeComPort(match.Value);
                                if (availablePorts.Contains(normalizedPort) && !matchedPorts.Contains(normalizedPort, StringComparer.OrdinalIgnoreCase))
                                {
                                    matchedPorts.Add(normalizedPort);
                                }
                            }
                        }
                    }

                    // Prefer the first port that can actually be opened
                    foreach (var port in matchedPorts)
                    {
                        // A port another program holds open fails this test, so a later match is
                        // preferred; if none opens, the first match is still returned below.
                        if (CanOpenPort(port))
                        {
                            return port;
                        }
                    }

                    if (matchedPorts.Count > 0)
                    {
                        return matchedPorts[0];
                    }

                    // Fallback: if there's exactly one Bluetooth COM port on the OS, just use it deterministically.
                    var bluetoothPorts = GetBluetoothComPorts();
                    // With no match and several Bluetooth ports, the method returns null rather
                    // than choosing one.
                    if (bluetoothPorts.Count == 1)
                    {
                        System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] No specific match for identifier '{macOrName}', using unique Bluetooth port {bluetoothPorts[0]}");
                        return bluetoothPorts[0];
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] WMI search failed: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Get all available COM ports that might be Bluetooth printers
        /// </summary>
        public static List<string> GetBluetoothComPorts()
        {
            // Collects distinct Bluetooth COM ports that the OS currently lists, in WMI order. A
            // WMI error returns whatever was gathered before it, possibly an empty list.
            var result = new List<string>();
            try
            {
                var availablePorts = System.IO.Ports.SerialPort.GetPortNames()
                    .Select(NormalizeComPort)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%Bluetooth%' AND Caption LIKE '%COM%'"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        var caption = device["Caption"]?.ToString() ?? "";
                        // Example: a caption ending in "(COM7)" yields COM7.
                        var match = Regex.Match(caption, @"(COM\d+)");
                        if (match.Success)
                        {
                            var normalizedPort = NormalizeComPort(match.Value);
                            if (availablePorts.Contains(normalizedPort) && !result.Contains(normalizedPort, StringComparer.OrdinalIgnoreCase))
                            {
                                result.Add(normalizedPort);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BluetoothPrinterHelper] Error getting Bluetooth COM ports: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Test if a COM port can be opened and is available
        /// </summary>
        public static bool TestComPort(string comPort)
        {
            try
            {
                var normalizedPort = NormalizeComPort(comPort);
                // Both the name's form and its presence in the OS port list are checked before any
                // open is tried.
                if (!IsValidSerialPort(normalizedPort))
                {
                    return false;
                }

                var serialPort = new System.IO.Ports.SerialPort(normalizedPort, 9600)
                {
                    WriteTimeout = 3000,
                    ReadTimeout = 3000
                };
                
                try
                {
                    // Opened and closed at once: true means the port could be opened at this
                    // moment, not that a printer answered.
                    serialPort.Open();
                    serialPort.Close();
                    return true;
                }
                finally
                {
                    serialPort?.Dispose();
                }
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeComPort(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                // Blank input becomes an empty string, which the validity and resolve helpers
                // treat as no port.
                return string.Empty;
            }

            // A COMn anywhere in the text wins, case-insensitively: "com5:" and "Printer (COM5)"
            // both become COM5.
            var match = Regex.Match(portName, @"COM\d+", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Value.ToUpperInvariant();
            }

            // Without a COMn, surrounding whitespace and trailing colons are dropped and the rest
            // is upper-cased, so a MAC address keeps its separators.
            return portName.Trim().TrimEnd(':').ToUpperInvariant();
        }

        private static bool IsValidSerialPort(string? portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return false;
            }

            // Valid means the name matches a port the OS lists right now; the list is read again
            // on every call.
            return !string.IsNullOrWhiteSpace(ResolveSystemPortName(portName));
        }

        private static string? ResolveSystemPortName(string? portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return null;
            }

            var normalized = NormalizeComPort(portName);
            // Returns the first listed port whose normalized form equals the normalized input, or
            // null.
            return System.IO.Ports.SerialPort.GetPortNames().FirstOrDefault(p => string.Equals(NormalizeComPort(p), normalized, StringComparison.OrdinalIgnoreCase));
        }

        private static bool CanOpenPort(string portName)
        {
            try
            {
                var systemPort = ResolveSystemPortName(portName);
                if (string.IsNullOrWhiteSpace(systemPort))
                {
                    return false;
                }

                // Probes with short 500 ms timeouts; it is used when choosing among WMI matches in
                // FindComPortByMacOrName.
                var serialPort = new System.IO.Ports.SerialPort(systemPort, 9600)
                {
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                    Handshake = Handshake.None
                };

                try
                {
                    serialPort.Open();
                    serialPort.Close();
                    return true;
                }
                finally
                {
                    serialPort?.Dispose();
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
