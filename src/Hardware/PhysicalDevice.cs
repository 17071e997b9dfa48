/*
 * Base for instruments reached through a Communications connection. The constructor checks the
 * requested connection type against the derived class's supported list, derived classes supply the
 * connection, and Initialize opens it and reads the firmware version from the identification
 * reply. Ping checks that same reply for the device name, and Uninitialize or Dispose close the
 * connection.
 */
using CommunicationsLib;
using Hardware.Generators.Attributes;
using Cybevel;
using Cybevel.Hardware.Devices.General;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XNDashboard.Exceptions;

namespace XNDashboard.Hardware
{
    [GenerateSyncMethods]
    abstract class PhysicalDevice : IDevice
    {
        protected Communications? connection;
        private bool initialized;

        /// <summary>
        /// Name and SupportedConnectionTypes are overrides called before any derived constructor
        /// body runs, so they must not depend on derived fields. The type must first derive from
        /// Communications and then appear in the supported list.
        /// </summary>
        protected PhysicalDevice(string address, string serialNumber, Type connectionType)
        {
            if (!typeof(Communications).IsAssignableFrom(connectionType))
                throw new ArgumentException("Argument connectionType is not a valid type of connection");

            if (!SupportedConnectionTypes.Contains(connectionType))
                throw new UnsupportedConnectionTypeException(Name + "s do not support " + connectionType.ToString() + "connections"); 

            initialized = false;
            SerialNumber = serialNumber;
        }


        public abstract string Name { get; }
        public string Address { get
            {
                // Only an exact USB type reports "USB"; every other connection, including a
                // subclass of USB, returns its own address.
                if (connection!.GetType() == typeof(USB))
                    return "USB";
                return connection!.Address;
            } }
        public string SerialNumber { get; private set; }
        public Cybevel.Version FirmwareVersion { get; private set; }
        protected abstract IReadOnlyList<Type> SupportedConnectionTypes { get; } 
        public bool IsInitialized { get => initialized; 
            protected set => initialized = value; } 
            
        public virtual void Uninitialize()
        {
            if (connection!.Open)
                connection.Open = false;
            IsInitialized = false;
        }

        public void Dispose()
        {
            if (IsInitialized)
                Uninitialize();
        }

        public virtual Task InitializeAsync()
        {
            return Task.Run(() => Initialize());
        }

        public virtual void Initialize()
        {
            if (!connection!.Open)
                connection.Open = true;

            // The fourth comma field of the identification reply is the firmware version; for
            // "A,B,C,2.15.3" major is 2, minor is 15 and the patch is dropped as 0. Fewer than
            // four fields or no dot throw IndexOutOfRangeException.
            string firmware = connection.Query("*IDN?" + Environment.NewLine);
            string[] firmwareSplit = firmware.Split(',')[3].Split('.');

            int minor;
            int major;
            if (!Int32.TryParse(firmwareSplit[0], out major))
            {
                throw new ArgumentException("Major version number is not an valid number. " +
                    "Major version number must be an integer. Major version number: " + firmwareSplit[0] + ".");
            }

            if (!Int32.TryParse(firmwareSplit[1], out minor))
            {
                throw new ArgumentException("Minor version number is not an valid number. " +
                "Minor version number must be an integer. Minor version number: " + firmwareSplit[1] + ".");
            }

            FirmwareVersion = new Cybevel.Version(major, minor, 0);
        }

        public Task<bool> PingAsync()
        {
            return Task.Run(() => Ping());
        }

        public bool Ping()
        {
            try
            {
                string identification = connection!.Query("*IDN?" + Environment.NewLine);
                // Any failure, including a null connection, yields false rather than an exception.
                return identification.Contains(Name);
            }
            catch (Exception)
            {
                return false;
            }            
        }
    }
}
