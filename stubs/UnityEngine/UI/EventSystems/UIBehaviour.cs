// Stand-in for the engine's API: UIBehaviour, the base of the UI components, with the lifetime messages
// as protected virtual methods and IsActive().
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void Reset() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
