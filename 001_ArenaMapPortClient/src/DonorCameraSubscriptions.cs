/*
 * Keeps a weather controller's two camera-change callbacks subscribed to one camera manager, and
 * remembers which camera the rain setup last ran for. Refresh binds the callbacks and reruns the
 * weather callback. If that camera is already set up it re-renders the rain depth photograph;
 * otherwise it reruns the rain setup through the wrapper.
 */
using System;
using EFT.CameraControl;
using EFT.Weather;
using UnityEngine;

namespace ArenaMapPort.Client
{
    internal sealed class DonorCameraSubscriptions
    {
        private CameraManager _manager;
        private Action _weatherChanged, _rainChanged;

        internal static DepthPhotograper Photo(WeatherController controller)
        {
            return controller?.RainController?._depthPhotograper;
        }

        internal bool Refresh(CameraManager manager, WeatherController controller)
        {
            // Returns false without binding when there is no camera or the rain controller has no
            // depth photographer.
            if (manager?.Camera == null || Photo(controller) == null) return false;
            RainController rain = controller.RainController;
            Bind(manager, controller.OnCameraChanged, rain.CameraChanged);
            controller.OnCameraChanged();
            if (_initializedRainCamera == manager.Camera) Photo(controller).Render();
            else OnRainCameraChanged();
            return true;
        }

        internal void Bind(CameraManager manager, Action weatherChanged, Action rainChanged)
        {
            // Rebinding the same three references is a no-op, so repeated Refresh calls do not
            // stack subscriptions.
            if (_manager == manager && _weatherChanged == weatherChanged && _rainChanged == rainChanged) return;
            Unbind();
            if (manager == null) return;
            _manager = manager; _weatherChanged = weatherChanged; _rainChanged = rainChanged;
            manager.OnCameraChanged -= weatherChanged; manager.OnCameraChanged -= rainChanged;
            manager.OnCameraChanged += weatherChanged;
            // The rain callback is not subscribed directly; the wrapper runs it and records the
            // camera it ran for.
            if (rainChanged != null) manager.OnCameraChanged += OnRainCameraChanged;
        }

        private Camera _initializedRainCamera;

        private void OnRainCameraChanged()
        {
            CameraManager manager = _manager;
            Camera oldCamera = manager?.Camera;
            Action handler = _rainChanged;
            // Cleared first so that a throwing or rebinding handler leaves no stale camera marked
            // as initialized.
            _initializedRainCamera = null;
            handler?.Invoke();
            // Initialization code may publish its own camera; do not overwrite it.
            if (manager == _manager && handler == _rainChanged && manager?.Camera == oldCamera)
                _initializedRainCamera = oldCamera;
        }

        internal void Unbind()
        {
            if (_manager != null)
            {
                _manager.OnCameraChanged -= _weatherChanged;
                _manager.OnCameraChanged -= OnRainCameraChanged;
            }
            _manager = null; _weatherChanged = _rainChanged = null;
            _initializedRainCamera = null;
        }
    }
}
