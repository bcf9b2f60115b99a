/*
 * Wraps Wi-Fi Direct objects for display and binding: ConnectedDevice pairs a display name with an
 * open WiFiDirectDevice and disposes it, while DiscoveredDevice wraps a DeviceInformation from
 * enumeration and raises PropertyChanged for DisplayName when an update is applied.
 */
using System;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
namespace Communication.Model
{
    public class ConnectedDevice : IDisposable
    {
        public WiFiDirectDevice WfdDevice { get; }
        public string DisplayName { get; }

        public ConnectedDevice(string displayName, WiFiDirectDevice wfdDevice)
        {
            DisplayName = displayName;
            WfdDevice = wfdDevice;
        }


        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Releases the wrapped Wi-Fi Direct device; DisplayName remains readable.
        /// </summary>
        public void Dispose()
        {
            WfdDevice.Dispose();
        }
    }



    public class DiscoveredDevice : System.ComponentModel.INotifyPropertyChanged
    {

        public DeviceInformation DeviceInfo { get; private set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public DiscoveredDevice(DeviceInformation deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public string DisplayName
        {
            get
            {
                return DeviceInfo.Name;
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// DisplayName reads DeviceInfo.Name directly, so applying the update changes it; the event
        /// only tells bindings to read it again.
        /// </summary>
        public void UpdateDeviceInfo(DeviceInformationUpdate update)
        {
            DeviceInfo.Update(update);

            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("DisplayName"));
        }
    }
}
