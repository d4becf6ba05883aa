// Stand-in for Final IK: the biped IK component and the limb solver, which only moves the end bone.
using UnityEngine;

namespace Il2CppRootMotion
{
    public class BipedReferences
    {
        public Transform leftUpperArm, leftForearm, leftHand;
    }
}

namespace Il2CppRootMotion.FinalIK
{
    public class BipedIK : MonoBehaviour
    {
        public BipedReferences references = new();
        public IKSolverLimb solverLeftHand = new() { goal = AvatarIKGoal.LeftHand };

        /// <summary>
        /// Final IK gives a solver for every limb goal; this stub gives null for all but the left
        /// hand.
        /// </summary>
        public IKSolverLimb GetGoalIK(AvatarIKGoal goal) => goal == AvatarIKGoal.LeftHand ? solverLeftHand : null;
    }

    public class IKSolverTrigonometric
    {
        public class TrigonometricBone
        {
            public Transform transform;
        }

        public TrigonometricBone bone1 = new(), bone2 = new(), bone3 = new();
        public Transform target;
        public Vector3 IKPosition;
        public Quaternion IKRotation = Quaternion.identity;
        public float IKPositionWeight, IKRotationWeight;
        public bool initiated;

        public bool SetChain(Transform upper, Transform lower, Transform end, Transform root)
        {
            bone1.transform = upper;
            bone2.transform = lower;
            bone3.transform = end;
            Initiate(root);
            return initiated;
        }

        public void Initiate(Transform root)
            => initiated = bone1.transform != null && bone2.transform != null && bone3.transform != null;

        /// <summary>
        /// Empty here; Final IK sets the bend plane from the bones' current pose.
        /// </summary>
        public void SetBendPlaneToCurrent() { }

        /// <summary>Moves the end bone toward IKPosition by IKPositionWeight.</summary>
        public void Update()
        {
            if (!initiated) return;
            var end = bone3.transform;
            end.position = Vector3.Lerp(end.position, IKPosition, Mathf.Clamp01(IKPositionWeight));
        }
    }

    public class IKSolverLimb : IKSolverTrigonometric
    {
        public enum BendModifier { Animation, Target, Parent, Arm, Goal }

        public AvatarIKGoal goal;
        public BendModifier bendModifier;
        public float bendModifierWeight = 1f;
    }
}
