// Stand-in for Unity's Camera: the main camera, field of view and a pinhole projection (nothing is rendered).
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public partial class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current => main;
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public float depth { get; set; }
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>
        /// Empty in this stub, unlike Unity, which renders the camera's view to its target.
        /// </summary>
        public void Render() { }

        /// <summary>World point to screen pixels (z = distance along the view).</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var v = WorldToViewportPoint(world);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world);
            if (orthographic) return new Vector3(0.5f + local.x / (2 * orthographicSize * aspect), 0.5f + local.y / (2 * orthographicSize), local.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(0.5f + local.x / (z * t * aspect) * 0.5f, 0.5f + local.y / (z * t) * 0.5f, local.z);
        }

        /// <summary>
        /// Always uses the perspective projection, even when orthographic is set, unlike Unity,
        /// which maps orthographic viewports through orthographicSize; ViewportPointToRay and
        /// ScreenToWorldPoint inherit this.
        /// </summary>
        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((viewport.x - 0.5f) * 2 * viewport.z * t * aspect, (viewport.y - 0.5f) * 2 * viewport.z * t, viewport.z);
            return transform.TransformPoint(local);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen) => ViewportToWorldPoint(new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z));
        public Vector3 ScreenToViewportPoint(Vector3 screen) => new(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new(v.x * pixelWidth, v.y * pixelHeight, v.z);
        public Ray ScreenPointToRay(Vector3 screen) => ViewportPointToRay(ScreenToViewportPoint(screen));
        public Ray ViewportPointToRay(Vector3 viewport)
        {
            var far = ViewportToWorldPoint(new Vector3(viewport.x, viewport.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
    }
}
