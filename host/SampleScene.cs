using UnityEngine;

namespace Host
{
    /// <summary>Scene 1, SampleScene: the arena. For now only its camera.</summary>
    public static class SampleScene
    {
        public static void Build()
        {
            CreateCamera();
        }

        public static Camera CreateCamera()
        {
            GameObject go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.position = new Vector3(0f, 0f, -10f);
            Camera camera = go.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 6f;
            return camera;
        }
    }
}
