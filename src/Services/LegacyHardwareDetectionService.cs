/*
 * Finds SX8 switches on GPIB and serial ports by sending an identification query to every address
 * each transport lists. Only ports whose reply contains "SX8" are kept. GPIB is scanned first,
 * then serial ports, and each port is opened just for its query. The async entry point runs the
 * blocking scan on the thread pool, and the typed variants filter its result by type. Every manual
 * IP detection method throws, so manual adds are refused.
 */
using CommunicationsLib;
using Hardware.Generators.Attributes;
using Cybevel.Hardware.Devices.General;
using Cybevel.Hardware.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace XNDashboard.Services
{
    [GenerateSyncMethods]
    internal class LegacyHardwareDetectionService : IHardwareDetectionService
    {
        public bool CanDetectUSBDevices => false;

        public bool CheckForVISA() => false;

        public Task<List<IDevice>> DetectHardwareAsync(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb)
        {
            // Runs the synchronous scan on a pool thread, so a caller can await it alongside other
            // detection.
            return Task.Run(() => DetectHardware(connectionTypesToDetect));
        }

        public List<IDevice> DetectHardware(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb)
        {
            var devices = new List<IDevice>();
            // Shared by both loops; after each iteration it refers to the port just queried, which
            // supplies the address of any device added.
            AddressQueryableCommunications com = null;

            var addresses = new GPIBIO().GetAllAddresses();
            // GPIB scanning is skipped when no address list comes back.
            if (addresses != null)
            {
                for (int i = 0; i < addresses.Length; i++)
                {
                    com = new GPIBIO
                    {
                        Address = addresses[i],
                        Open = true
                    };
                    string response;
                    try
                    {
                        response = com.Query("*IDN?");
                    }
                    catch (Exception)
                    {
                        // As on the serial ports below, a failed query counts as an empty reply.
                        response = string.Empty;
                    }
                    finally
                    {
                        // The port is closed whether or not the query succeeded.
                        com.Open = false;
                    }

                    if (response.Contains("SX8"))
                    {
                        // The serial number is the text between the second and third commas. For a
                        // reply "A,SX8,123,4" the first cut leaves "SX8,123,4", the second leaves
                        // "123,4" and the last keeps "123". With fewer than three commas the final
                        // IndexOf returns -1 and Substring throws, which ends the whole scan; the
                        // serial port parsing below is the same.
                        var startIndex = response.IndexOf(',');
                        response = response.Substring(startIndex + 1);

                        startIndex = response.IndexOf(',');
                        response = response.Substring(startIndex + 1);

                        startIndex = response.IndexOf(',');
                        response = response.Substring(0, startIndex);

                        // The device records the address and the transport type it was found on.
                        devices.Add(new Hardware.Legacy.SX8(com.Address, response, typeof(GPIBIO)));
                    }
                }
            }

            addresses = new ComPort().GetAllAddresses();
            for (int i = 0; i < addresses.Length; i++)
            {
                try
                {
                    var comPort = new ComPort
                    {
                        Address = addresses[i]
                    };
                    com = comPort;
                    comPort.ReadTimeout = 250;
                    com.Open = true;
                }
                catch (Exception)
                {
                    // com already refers to this port here, so a failed open closes it. The query
                    // below is still attempted, and if it throws, the port counts as giving an
                    // empty reply.
                    if (com != null)
                        com.Open = false;
                }

                string response;
                try
                {
                    response = com.Query("*IDN?");
                    // Closed here only after a successful query; the catch below closes the port
                    // when the query throws while it is open.
                    com.Open = false;
                }
                catch (Exception)
                {
                    if (com != null && com.Open)
                        com.Open = false;
                    response = string.Empty;
                }

                if (response.Contains("SX8"))
                {
                    var startIndex = response.IndexOf(',');
                    response = response.Substring(startIndex + 1);

                    startIndex = response.IndexOf(',');
                    response = response.Substring(startIndex + 1);

                    startIndex = response.IndexOf(',');
                    response = response.Substring(0, startIndex);

                    devices.Add(new Hardware.Legacy.SX8(com.Address, response, typeof(ComPort)));
                }
            }

            return devices;
        }

        [GenerateSyncMethod]
        public async Task<List<T>> DetectHardwareAsync<T>(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb) where T : IDevice
        {
            var detectedDevices = await DetectHardwareAsync(connectionTypesToDetect);
            // Filters the result of the full scan by type, so the scan costs the same whatever T
            // is.
            return detectedDevices.OfType<T>().ToList();
        }

        [GenerateSyncMethod]
        public Task<(bool detected, IDevice device)> TryDetectIPDeviceAsync(IPAddress ipAddress)
        {
            // Manual detection by IP address is not supported here; every TryDetect variant throws
            // this same exception.
            throw new InvalidOperationException("Legacy devices cannot be added manually.");
        }

        [GenerateSyncMethod]
        public Task<(bool detected, T device)> TryDetectIPDeviceAsync<T>(IPAddress ipAddress) where T : class, IDevice
        {
            throw new InvalidOperationException("Legacy devices cannot be added manually.");
        }

        public List<T> DetectHardware<T>(EConnectionTypesToDetect connectionTypesToDetect = EConnectionTypesToDetect.EthernetAndUsb) where T : IDevice
        {
            var detectedDevices = DetectHardware(connectionTypesToDetect);
            return detectedDevices.OfType<T>().ToList();
        }

        public (bool detected, IDevice device) TryDetectIPDevice(IPAddress ipAddress)
        {
            throw new InvalidOperationException("Legacy devices cannot be added manually.");
        }

        public (bool detected, T device) TryDetectIPDevice<T>(IPAddress ipAddress) where T : class, IDevice
        {
            throw new InvalidOperationException("Legacy devices cannot be added manually.");
        }
    }
}
