/*
 * Carries an immutable status, error text, device model and device serial, all set once through
 * the constructor without validation, so any of them may be null.
 */
namespace Elvalio.CidClient
{
    public sealed class CidListenerHealthSnapshot
    {
        public CidListenerHealthSnapshot(string status, string error, string deviceModel, string deviceSerial)
        {
            Status = status;
            Error = error;
            DeviceModel = deviceModel;
            DeviceSerial = deviceSerial;
        }

        public string Status { get; }

        public string Error { get; }

        public string DeviceModel { get; }

        public string DeviceSerial { get; }
    }
}
