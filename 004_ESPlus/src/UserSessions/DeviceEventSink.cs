using SelneVex.Server.UserManagement;

namespace UserSessions
{
    /// <summary>
    /// Told of every device that connects or disconnects, after the user manager's user-level
    /// events.
    /// </summary>
    interface DeviceEventSink
    {
        /// <summary>
        /// A device has connected.
        /// </summary>
        void DeviceConnected(LoginDeviceData device);

        /// <summary>
        /// A device has disconnected.
        /// </summary>
        void DeviceDisconnected(LoginDeviceData device);
    }
}
