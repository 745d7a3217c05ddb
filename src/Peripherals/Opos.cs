using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GalviNix.Legacy.Peripherals
{
    /// <summary>
    /// OPOS device detection and (best-effort) driver interface via late-bound COM.
    /// The OPOS CO objects are COM components; we use dynamic dispatch.
    /// </summary>
    public static class Opos
    {
        public static readonly string[] Classes = {
            "POSPrinter","CashDrawer","Scanner","Scale","LineDisplay","MSR","POSKeyboard",
            "CheckScanner","RFIDScanner","CoinDispenser","BillAcceptor","SignatureCapture","Lock","ToneIndicator"
        };

        /// <summary>Lists the registered OPOS service names for a device class.</summary>
        public static List<string> Detect(string className)
        {
            var found = new List<string>();
            // A 64-bit process sees 32-bit registrations only under WOW6432Node, so both views are
            // read; a name found in both is listed once.
            string[] roots = { @"SOFTWARE\OLEforRetail\ServiceOPOS\" + className,
                               @"SOFTWARE\WOW6432Node\OLEforRetail\ServiceOPOS\" + className };
            foreach (var root in roots)
            {
                // An unreadable key is skipped; with neither key present the list comes back
                // empty.
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (k != null)
                            foreach (var sub in k.GetSubKeyNames())
                                if (!found.Contains(sub)) found.Add(sub);
                    }
                }
                catch { }
            }
            return found;
        }

        /// <summary>Open a device through a late-bound COM object. Returns null if not installed.</summary>
        public static object OpenDevice(string className, string deviceName)
        {
            // The .NET type library for CO objects may not be present on the host; attempt late binding
            // to the OPOS CO class by ProgID "OPOS.<Class>".
            try
            {
                var t = Type.GetTypeFromProgID("OPOS." + className);
                if (t == null) return null;
                object dev = Activator.CreateInstance(t);
                dynamic d = dev;
                d.Open(deviceName);
                // OPOS order is Open, then exclusive claim (2000 ms timeout), then enable; any
                // failure returns null, same as not installed.
                d.ClaimDevice(2000);
                d.DeviceEnabled = true;
                return dev;
            }
            catch { return null; }
        }

        public static void Close(object dev)
        {
            if (dev == null) return;
            try
            {
                dynamic d = dev;
                // Each step is guarded separately so Close still runs when disable or release
                // throws; the order reverses OpenDevice.
                try { d.DeviceEnabled = false; } catch { }
                try { d.ReleaseDevice(); } catch { }
                d.Close();
            }
            catch { }
        }

        // Convenience: print a receipt body through a POSPrinter OPOS device.
        public static bool PrintReceipt(string deviceName, string text)
        {
            // Every call opens, claims and closes the device; no handle is kept between calls.
            var obj = OpenDevice("POSPrinter", deviceName);
            if (obj == null) return false;
            try
            {
                dynamic d = obj;
                // PrintNormal with station FPTR_S_RECEIPT (2); a failure (no paper…) comes back as a
                // result code other than OPOS_SUCCESS (0), not as an exception.
                return d.PrintNormal(2, text) == 0;
            }
            catch { return false; }
            finally { Opos.Close(obj); }
        }

        // Open drawer through a CashDrawer OPOS device.
        public static bool OpenDrawer(string deviceName)
        {
            var obj = OpenDevice("CashDrawer", deviceName);
            if (obj == null) return false;
            try
            {
                dynamic d = obj;
                // 0 is OPOS_SUCCESS; any other result code counts as failure.
                return d.OpenDrawer() == 0;
            }
            catch { return false; }
            finally { Opos.Close(obj); }
        }

        // Read weight through a Scale OPOS device.
        public static int ReadWeight(string deviceName)
        {
            var obj = OpenDevice("Scale", deviceName);
            if (obj == null) return -1;
            try
            {
                dynamic d = obj;
                int w = 0;
                // 5000 ms timeout; -1 covers not installed, an exception and a nonzero result code
                // alike.
                return d.ReadWeight(out w, 5000) == 0 ? w : -1;
            }
            catch { return -1; }
            finally { Opos.Close(obj); }
        }
    }
}
