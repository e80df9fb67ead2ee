// Stand-in for the Unity engine's scene loading, which is not rebuilt here. Scene files are not
// written: the host registers a builder for each scene name, which creates the scene's objects.
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public GameObject[] GetRootGameObjects()
        {
            return GameObject.All.Where(g => g.transform.parent == null).ToArray();
        }
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>();
        static string _activeScene;

        public static void RegisterScene(string sceneName, Action builder)
        {
            _builders[sceneName] = builder;
        }

        public static Scene GetActiveScene()
        {
            return new Scene { name = _activeScene };
        }

        /// <summary>
        /// Destroys every object and its tweens, then builds the scene; Awake runs once all its
        /// objects are built, as when the engine loads a scene file.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var root in GetActiveScene().GetRootGameObjects())
                Object.DestroyNow(root);
            DOTween.KillAll();
            _activeScene = sceneName;
            var awake = PlayerLoop.PendingAwake = new List<MonoBehaviour>();
            _builders[sceneName]();
            PlayerLoop.PendingAwake = null;
            foreach (var behaviour in awake)
                PlayerLoop.Awake(behaviour);
        }
    }
}
