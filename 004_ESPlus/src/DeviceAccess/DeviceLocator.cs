/*
 * Checks whether an attached hardware device holds an expected key string, returning success plus
 * an error text. TryResolveKey may first swap the expected value depending on the client mode.
 * TryReadWithRetries then probes device indices 0, 1 and 2 in turn and stops at the first match.
 * Each probe goes through TryReadDevice, which picks the legacy or the native device API from a
 * runtime flag. Both paths open the device, log in with a stored PIN, read a data block, cut it at
 * a NUL byte, trim it and compare it. The legacy path keeps the device count from its last match
 * in a shared static field and uses it to skip later reads.
 */
using System;
using System.Text;

namespace DeviceAccess
{
    internal class DeviceLocator
    {
        internal static int StatusCode = 10002;
        /// <summary>
        /// -1 means no legacy device has matched yet. After a match it holds the number of devices
        /// enumerated at that time, and TryReadLegacy then returns without opening or reading any
        /// device.
        /// </summary>
        private static int verifiedDeviceCount = -1;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryResolveKey(string expected, out string error)
        {
            // The expected value is replaced only when both the client mode and the incoming value
            // equal particular table strings; otherwise it passes through unchanged.
            if ((ClientInfo.Mode == ResourceCipher.StringTable.GetString(15394)) && (expected == ResourceCipher.StringTable.GetString(15452)))
            {
                expected = ResourceCipher.StringTable.GetString(15480);
            }
            bool found = TryReadWithRetries(expected, out error);
            return found;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryReadWithRetries(string expected, out string error)
        {
            error = "";
            // Tries indices 0 to 2. An index that fails only adds its message to error, and the
            // loop moves on to the next one.
            for (int index = 0; index < 3; index++)
            {
                string message = "";
                bool found = TryReadDevice(index, expected, out message);
                if (found)
                {
                    // Clears messages left by earlier failed indices, so a success reports an
                    // empty error.
                    error = "";
                    return true;
                }
                // Each failure appends a separator and that index's message, so after three
                // failures error holds all three messages in index order.
                error = error + ResourceCipher.StringTable.GetString(15508) + message;
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryReadDevice(int index, string expected, out string error)
        {
            // The flag is read on every probe, so changing it between calls switches the API path
            // used.
            if (RuntimeFlags.UseLegacyDevice)
            {
                return TryReadLegacy(index, expected, out error);
            }
            return TryReadNative(index, expected, out error);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryReadNative(int index, string expected, out string error)
        {
            error = "";
            IntPtr handle = IntPtr.Zero;
            try
            {
                string pin = ResourceCipher.StringTable.GetString(15518);
                ApiStatus status = ApiStatus.SUCCESS;
                LoginContext context = default(LoginContext);
                status = (ApiStatus)NativeDeviceApi.GetLoginContext(ref context);
                status = (ApiStatus)NativeDeviceApi.OpenDevice(0, index, ref handle);
                // A device reported as already opened counts as a match, without reading or
                // comparing its data.
                if (status == ApiStatus.ALREADY_OPENED)
                {
                    return true;
                }
                if (status != ApiStatus.SUCCESS)
                {
                    // Failures are raised as exceptions, so the single catch below turns each
                    // message into error and returns false.
                    throw new Exception(ResourceCipher.StringTable.GetString(15538) + status.ToString());
                }
                KeyHandle keyInfo = default(KeyHandle);
                status = (ApiStatus)NativeDeviceApi.GetKeyInfo(handle, ref keyInfo);
                if (status != ApiStatus.SUCCESS)
                {
                    throw new Exception(ResourceCipher.StringTable.GetString(15560) + status.ToString());
                }
                // The PIN is sent as UTF-8 bytes, while the legacy path sends it as ASCII.
                status = (ApiStatus)NativeDeviceApi.Login(handle, 1, Encoding.UTF8.GetBytes(pin));
                if (status != ApiStatus.SUCCESS)
                {
                    throw new Exception(ResourceCipher.StringTable.GetString(15586));
                }
                byte[] buffer = new byte[512];
                status = (ApiStatus)NativeDeviceApi.ReadData(handle, 0, buffer);
                if (status != ApiStatus.SUCCESS)
                {
                    throw new Exception(ResourceCipher.StringTable.GetString(15612));
                }
                string text = Encoding.UTF8.GetString(buffer);
                // If the 512-byte buffer holds no NUL, IndexOf gives -1 and Substring throws, so
                // the probe ends in the catch with that exception's message.
                int end = text.IndexOf('\0');
                text = text.Substring(0, end);
                // Only surrounding whitespace is ignored. The comparison is ordinal and
                // case-sensitive.
                if (expected != text.Trim())
                {
                    throw new Exception(ResourceCipher.StringTable.GetString(15640));
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
            finally
            {
                // The close runs even when opening failed and handle is still zero. Any exception
                // from it is swallowed, so it can't replace the method's result.
                try
                {
                    NativeDeviceApi.CloseDevice(handle);
                }
                catch
                {
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryReadLegacy(int index, string expected, out string error)
        {
            error = "";
            IntPtr handle = IntPtr.Zero;
            try
            {
                string pin = ResourceCipher.StringTable.GetString(15518);
                // Leaves room for up to 32 device entries in one enumeration.
                uint capacity = 32u;
                SelneVex.MW_DEVICE_INFO_CTX[] devices = new SelneVex.MW_DEVICE_INFO_CTX[capacity];
                uint deviceCount = 0u;
                uint result = LegacyDeviceApi.EnumerateDevices(devices, capacity, ref deviceCount);
                if (result != 0u)
                {
                    error = ResourceCipher.StringTable.GetString(15666) + result.ToString();
                    return false;
                }
                if (deviceCount == 0u)
                {
                    error = ResourceCipher.StringTable.GetString(15686);
                    return false;
                }
                // deviceCount is a count, so valid indices run from 0 to deviceCount - 1. For
                // example, with 2 devices, index 2 fails here with a message formatted from the
                // index.
                if (!(index < deviceCount))
                {
                    error = string.Format(ResourceCipher.StringTable.GetString(15706), index);
                    return false;
                }
                // After a recorded match, later probes only recount devices and open nothing. For
                // example, with verifiedDeviceCount 2, three devices present returns true and one
                // device present returns the error.
                if (verifiedDeviceCount > 0)
                {
                    if (deviceCount < verifiedDeviceCount)
                    {
                        error = ResourceCipher.StringTable.GetString(15756);
                        return false;
                    }
                    return true;
                }
                result = LegacyDeviceApi.OpenDevice(ref devices[index], 1u, ref handle);
                if (result != 0u)
                {
                    error = ResourceCipher.StringTable.GetString(15774) + result.ToString();
                    return false;
                }
                // Logs in with byte value 1 and the PIN's ASCII bytes.
                result = LegacyDeviceApi.Login(handle, Convert.ToByte(1u), Encoding.ASCII.GetBytes(pin));
                if (result != 0u)
                {
                    error = ResourceCipher.StringTable.GetString(15794) + result.ToString();
                    return false;
                }
                string fileName = ResourceCipher.StringTable.GetString(15818);
                byte[] buffer = new byte[128];
                // Reads up to 128 bytes from offset 0 of a named file on the device.
                result = LegacyDeviceApi.ReadFile(handle, fileName, 0u, (uint)buffer.Length, buffer);
                if (result != 0u)
                {
                    error = ResourceCipher.StringTable.GetString(15842) + result.ToString();
                    return false;
                }
                string text = Encoding.UTF8.GetString(buffer);
                int end = text.IndexOf('\0');
                // Text is cut only when a NUL appears after the first character. With no NUL, or
                // with a NUL at position 0, the whole decoded buffer is kept for the comparison.
                if (end > 0)
                {
                    text = text.Substring(0, end);
                }
                if (expected != text.Trim())
                {
                    error = ResourceCipher.StringTable.GetString(15862);
                    return false;
                }
                // Set only after a full match, which turns on the count-only shortcut above for
                // later calls.
                verifiedDeviceCount = (int)deviceCount;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
            finally
            {
                try
                {
                    // Runs even if the device was never opened. Exceptions are swallowed so the
                    // return value set above stands.
                    LegacyDeviceApi.CloseDevice(handle);
                }
                catch
                {
                }
            }
        }
    }
}
