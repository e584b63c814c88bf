// Stand-in for the game's assembly (Assembly-CSharp): EFT.CameraControl, the camera manager that
// holds the player's main camera and raises OnCameraChanged when it is replaced. Only the
// members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace EFT.CameraControl
{
    public partial class NightVision : MonoBehaviour
    {
        public bool On;
    }

    public partial class OpticCameraManager
    {
        public Camera Camera { get; set; }
        public bool IsAnyOpticCameraRendering { get; set; }
    }

    public partial class CameraManager
    {
        private static CameraManager _instance;

        public static CameraManager Instance => _instance ?? (_instance = new CameraManager());
        public static bool Exist => _instance != null;

        public Camera Camera { get; private set; }
        public EffectsController EffectsController { get; private set; }
        public NightVision NightVision { get; private set; }
        public EFT.Settings.PostFx.GradingPostFX PostFX { get; private set; }
        public OpticCameraManager OpticCameraManager { get; } = new OpticCameraManager();
        public bool SSREnabled { get; set; }

        public event Action OnCameraChanged;

        public bool GetSSREnabled() => SSREnabled;

        /// <summary>Takes the camera as the main camera, picks up its effects, and announces the change.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCamera(Camera camera)
        {
            Camera = camera;
            EffectsController = camera != null ? camera.GetComponent<EffectsController>() : null;
            NightVision = camera != null ? camera.GetComponent<NightVision>() : null;
            PostFX = camera != null ? camera.GetComponent<EFT.Settings.PostFx.GradingPostFX>() : null;
            OnCameraChanged?.Invoke();
        }
    }
}
