// Stands in for UnityEngine.EventSystems: UIBehaviour (base of the UI components) and the EventSystem
// that holds the selected GameObject. Host hook: EventSystem.current is created on first selection if
// the host made none; Selectable.Select and InputField.ActivateInputField write the selection here.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        internal static EventSystem Ensure() => current ??= new GameObject("EventSystem").AddComponent<EventSystem>();
    }
}
