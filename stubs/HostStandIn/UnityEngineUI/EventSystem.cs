// Stands in for UnityEngine.EventSystems: UIBehaviour (base of the UI components) and the EventSystem
// that holds the selected GameObject. EventSystem.current is created on first selection;
// InputField.ActivateInputField writes the selection here.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; internal set; }

        internal static EventSystem Ensure() => current ??= new GameObject("EventSystem").AddComponent<EventSystem>();
    }
}
