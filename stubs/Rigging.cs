// Stand-in for Unity's Animation Rigging package (UnityEngine.Animations.Rigging): plain holders of
// the weights and constraint data the game's scripts set, so they build and run outside Unity.
// Nothing is solved or posed.
namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }

    public class RigBuilder : MonoBehaviour
    {
        public bool Build()
        {
            return true;
        }
    }

    public struct TwoBoneIKConstraintData
    {
        public Transform target;
    }

    public class TwoBoneIKConstraint : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
        public TwoBoneIKConstraintData data;
    }

    public struct MultiAimConstraintData
    {
        public Vector3 offset;
    }

    public class MultiAimConstraint : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
        public MultiAimConstraintData data;
    }
}
