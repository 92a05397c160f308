/*
 * Checks that when the device from AudioHub's factory throws in Start, Acquire keeps the exception
 * message as DeviceError and leaves the device unsubscribed from MicFrame, stopped and disposed.
 */
using AlterPhone.Core.Audio;

namespace AlterPhone.Tests.Core;

public class AudioHubTests
{
    private sealed class FailingDevice : IAudioDevice
    {
        public bool Stopped, Disposed;
        public event Action<short[]>? MicFrame;
        /// <summary>
        /// True while any handler is attached to MicFrame, so the test can see whether the hub
        /// detached its listener after the failure.
        /// </summary>
        public bool Subscribed => MicFrame != null;
        public void Start() => throw new InvalidOperationException("no sound device");
        public void Stop() => Stopped = true;
        public void Play(short[] pcm) { }
        public void ClearPlayback() { }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void DeviceThatFailsToStartIsClosedAndItsErrorKept()
    {
        var device = new FailingDevice();
        var hub = new AudioHub();
        hub.SetDeviceFactory(() => device);
        hub.Acquire();
        Assert.Equal("no sound device", hub.DeviceError);
        Assert.Equal((false, true, true), (device.Subscribed, device.Stopped, device.Disposed));
    }
}
