// Stands in for the HidLibrary package and the USB bus: it lists the stand-in devices that are
// plugged in. One analyzer is plugged in from the start.
using System.Collections.Generic;
using System.Linq;

namespace HidLibrary
{
    public static class HidDevices
    {
        static readonly List<HidDevice> _pluggedIn = new List<HidDevice>();

        static HidDevices()
        {
            PlugIn(new StandInAnalyzer("IOLA00001"));
        }

        /// <summary>
        /// The plugged-in devices with the vendor id and one of the product ids.
        /// </summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            lock (_pluggedIn)
            {
                return _pluggedIn.Where(d => d.Attributes.VendorId == vendorId && productIds.Contains(d.Attributes.ProductId)).ToList();
            }
        }

        /// <summary>
        /// The stand-in devices plugged in, in the order they were plugged in.
        /// </summary>
        public static StandInDevice[] PluggedIn
        {
            get
            {
                lock (_pluggedIn)
                {
                    return _pluggedIn.Select(d => d.Device).ToArray();
                }
            }
        }

        public static void PlugIn(StandInDevice device)
        {
            lock (_pluggedIn)
            {
                _pluggedIn.Add(new HidDevice(device));
            }
        }

        /// <summary>
        /// Unplugs the device; its HidDevice raises Removed on the caller's thread.
        /// </summary>
        public static void Unplug(StandInDevice device)
        {
            HidDevice hidDevice;
            lock (_pluggedIn)
            {
                hidDevice = _pluggedIn.First(d => d.Device == device);
                _pluggedIn.Remove(hidDevice);
            }
            hidDevice.Unplug();
        }
    }
}
