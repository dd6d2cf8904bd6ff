// Stand-in for the game's render setup: the URP asset and its renderer, the game's own global volume, the main camera's URP data with
// an overlay UI camera stacked on it, and the render loop that runs the pipeline's per-camera hook every frame.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Persistent")]
        private static void BuildRenderPipeline()
        {
            var renderer = ScriptableObject.CreateInstance<UniversalRendererData>();
            renderer.name = "ForwardRenderer";
            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            asset.name = "URP Asset";
            asset.m_RendererDataList = new ScriptableRendererData[] { renderer };
            GraphicsSettings.renderPipelineAsset = asset;
            QualitySettings.renderPipeline = asset;
            Create<RenderLoop>("RenderLoop", Persistent.transform);
        }

        [WorldBuilder("Menu")]
        private static void BuildMenuLook() => GameVolume(5f);

        [WorldBuilder("Main")]
        private static void BuildMainLook()
        {
            GameVolume(10f);
            var main = Camera.main;
            if (main == null) return;
            var ui = Create<Camera>("UI Camera", main.transform);
            ui.depth = 1f;
            ui.gameObject.AddComponent<UniversalAdditionalCameraData>().renderType = CameraRenderType.Overlay;
            main.gameObject.AddComponent<UniversalAdditionalCameraData>().cameraStack.Add(ui);
        }

        private static void GameVolume(float priority)
        {
            var volume = Create<Volume>("Global Volume");
            volume.priority = priority;
            volume.gameObject.layer = 3;
            volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        }
    }

    /// <summary>The engine's render step, once a frame after the scripts' updates.</summary>
    public class RenderLoop : MonoBehaviour
    {
        private void LateUpdate() => RenderPipelineManager.RenderFrame();
    }
}
