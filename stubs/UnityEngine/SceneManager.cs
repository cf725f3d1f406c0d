// Stand-in for UnityEngine.SceneManagement (Scene and SceneManager.activeSceneChanged), written from the plug-in's calls.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle) => this.handle = handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void Raise(Scene previous, Scene next) => activeSceneChanged?.Invoke(previous, next);
    }
}
