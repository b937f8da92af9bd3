// Stand-in for the game-side SDK's DirectX Present hook and overlay (VALNOTRA.DirectX,
// YS.Overlay): the stand-in game calls Present once a frame, as the game's swap chain would.
using VALNOTRA.DirectX.Api;
using YS.Overlay.Api;

namespace VALNOTRA.DirectX.Api
{
    public enum DeviceHealthState { Healthy, Lost, Removed }

    public sealed class DeviceHealth
    {
        public DeviceHealthState State { get; internal set; } = DeviceHealthState.Healthy;
    }
}

namespace VALNOTRA.DirectX
{
    public sealed class DirectXHookManager
    {
        public static DirectXHookManager Instance { get; } = new();

        /// <summary>True once the game has presented a frame through the hook.</summary>
        public bool IsD3D11HookInstalled { get; private set; }
        public bool IsPresent1Hooked => false;
        public bool IsD3D9HookInstalled => false;
        public DeviceHealth DeviceHealth { get; } = new();
        public event Action<DeviceHealthState> DeviceHealthChanged;
        /// <summary>Raised on the game's render thread once a frame.</summary>
        public event Action<IOverlayRenderer> Presented;

        /// <summary>The game's Present call.</summary>
        public void Present(IOverlayRenderer frame)
        {
            if (!IsD3D11HookInstalled)
            {
                IsD3D11HookInstalled = true;
                DeviceHealthChanged?.Invoke(DeviceHealth.State);
            }
            Presented?.Invoke(frame);
        }
    }
}

namespace YS.Overlay.Api
{
    public interface IOverlayRenderer
    {
        int ViewportWidth { get; }
        int ViewportHeight { get; }
        // The stand-in frame has no GPU queue, scenes or menu items.
        void Flush() { }
        void DrainGpu() { }
        bool GetSceneVisible(string scene) => false;
        void SetMenuItem(VALNOTRA.Overlay.Ultralight.ULMenuItem item, int slot) { }
    }
}

namespace YS.Overlay
{
    /// <summary>The overlay on the Present hook: OnRender runs once a frame unless suppressed.</summary>
    public sealed class OverlayManager
    {
        public OverlayManager(VALNOTRA.DirectX.DirectXHookManager dx)
        {
            dx.Presented += r => { if (!RenderSuppressed) OnRender?.Invoke(r); };
        }

        public event Action<IOverlayRenderer> OnRender;
        public bool RenderSuppressed { get; set; }
    }
}
