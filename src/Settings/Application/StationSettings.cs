using Cybevel.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace XNDashboard.Settings.Application
{
    /// <summary>
    /// Only stationDevices is a data member, so it is the only state that gets serialized.
    /// </summary>
    [DataContract]
    class StationSettings : IObservable<StationSettings>
    {
        private ObservableDelegate<StationSettings> observableDelegate;

        [DataMember]
        private List<string> stationDevices;
        /// <summary>
        /// The getter returns the internal list, typed as read-only.
        /// </summary>
        public IReadOnlyList<string> StationDevices {
            get => stationDevices;
            // Copies the value into a new list, so later changes to the source do not reach this
            // one. A null value throws. The setter does not notify, so an assignment alone is not
            // saved.
            set => stationDevices = value.ToList();
        }

        public StationSettings()
        {
            this.observableDelegate = new ObservableDelegate<StationSettings>();

            StationDevices = new List<string>();
        }

        public void Subscribe(IObserver<StationSettings> observer)
        {
            observableDelegate.Subscribe(observer);
        }

        public void Unsubscribe(IObserver<StationSettings> observer)
        {
            observableDelegate.Unsubscribe(observer);
        }

        public void WeakSubscribe(IObserver<StationSettings> observer)
        {
            observableDelegate.WeakSubscribe(observer);
        }

        /// <summary>
        /// Add a device to the list of devices current on the station
        /// </summary>
        /// <param name="deviceSerialNumber">Number that identifies the device</param>
        public void AddDeviceToStation(string deviceSerialNumber)
        {
            // Duplicates are ignored and produce no notification. The comparison is ordinal, so it
            // is case-sensitive.
            if (!stationDevices.Contains(deviceSerialNumber))
            {
                stationDevices.Add(deviceSerialNumber);
                observableDelegate.NotifyObservers(this);
            }
        }

        /// <summary>
        /// Removes a device from the list of stored devices
        /// </summary>
        /// <param name="deviceSerialNumber">Number that identifies the device</param>
        public void RemoveDeviceFromStation(string deviceSerialNumber)
        {
            // Serials that are not in the list are ignored without notifying.
            if (stationDevices.Contains(deviceSerialNumber))
            {
                stationDevices.Remove(deviceSerialNumber);
                observableDelegate.NotifyObservers(this);
            }
        }

        /// <summary>
        /// Clears the stored list of stationDevices
        /// </summary>
        public void RemoveAllDevicesFromStation()
        {
            // Notifies even when the list was already empty.
            stationDevices.Clear();
            observableDelegate.NotifyObservers(this);
        }

        /// <summary>
        /// Add a collection of devices to the list of stored devices
        /// </summary>
        /// <param name="deviceSerialNumbers">Numbers that identify the devices</param>
        public void AddDevicesToStation(IEnumerable<string> deviceSerialNumbers)
        {
            //get the devices that are not already on the list
            var devicesThatAreNotStoredYet = deviceSerialNumbers.Except(stationDevices).ToList();

            //check if there is any new device
            if (devicesThatAreNotStoredYet.Any())
            {
                // Except also drops repeats within the input. For example, {A, B, B} against
                // stored {A} adds only B.
                stationDevices.AddRange(devicesThatAreNotStoredYet);
                // Sends one notification for the whole batch, not one per device.
                observableDelegate.NotifyObservers(this);
            }
        }
    }
}
