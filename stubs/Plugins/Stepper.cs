// Stand-in for the Unity UI Extensions Stepper control (UnityEngine.UI.Extensions): only its value.
namespace UnityEngine.UI.Extensions
{
    public class Stepper : UnityEngine.EventSystems.UIBehaviour
    {
        public int value { get; set; }
    }
}
