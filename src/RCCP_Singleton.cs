using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One instance of T per scene: the one the scene holds, or a new one on its own GameObject.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        /// <summary>
        /// The scene's instance. A destroyed one (an unloaded scene) counts as missing, so the next scene finds or makes
        /// its own.
        /// </summary>
        public static T Instance
        {
            get
            {
                if (instance == null)
                    instance = FindFirstObjectByType<T>();

                if (instance == null)
                    instance = new GameObject(typeof(T).Name).AddComponent<T>();

                return instance;
            }
        }
    }
}
