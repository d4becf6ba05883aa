// Stand-in for UnityEngine's Animation, AnimationState, Animator and their enums: plain state, no clip is sampled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationState : Il2CppSystem.Object
    {
        public string name { get; set; }
        public float speed { get; set; } = 1f;
        public float length { get; set; }
        public float time { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; } = 1f;

        internal AnimationState Copy() => (AnimationState)MemberwiseClone();
    }

    public class Animation : Behaviour
    {
        private List<AnimationState> states = new();

        public AnimationState this[string name] => states.Find(s => s.name == name);

        /// <summary>
        /// Stand-in extra (not the engine's AddClip(AnimationClip, string)): creates a state of that name
        /// and length, since the stand-in has no clip assets. Replaces a state of the same name.
        /// </summary>
        public AnimationState AddClip(string name, float length)
        {
            states.RemoveAll(s => s.name == name);
            var state = new AnimationState { name = name, length = length };
            states.Add(state);
            return state;
        }

        /// <summary>Starts the named state from time 0; false when there is no such state.</summary>
        public bool Play(string name)
        {
            var state = this[name];
            if (state == null) return false;
            state.enabled = true;
            state.time = 0f;
            return true;
        }

        // A copy gets its own states rather than sharing the original's.
        internal override void OnCloned(IReadOnlyDictionary<Object, Object> map)
        {
            var copies = new List<AnimationState>();
            foreach (var state in states)
            {
                var copy = state.Copy();
                copy.NewPointer();
                copies.Add(copy);
            }
            states = copies;
        }
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 7,
        Chest = 8,
        Head = 10,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
    }

    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public class Animator : Behaviour
    {
        private Dictionary<HumanBodyBones, Transform> bones = new();

        public bool isHuman { get; set; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            bones.TryGetValue(humanBoneId, out var bone) ? bone : null;

        /// <summary>Stand-in extra (not in Unity): sets what GetBoneTransform returns, in place of an avatar.</summary>
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) => bones[humanBoneId] = bone;

        // A copied rig resolves its bones to the copied transforms, as the engine's avatar binding does.
        internal override void OnCloned(IReadOnlyDictionary<Object, Object> map)
        {
            var copies = new Dictionary<HumanBodyBones, Transform>();
            foreach (var pair in bones)
                copies[pair.Key] = pair.Value != null && map.TryGetValue(pair.Value, out var copy) ? (Transform)copy : pair.Value;
            bones = copies;
        }
    }
}
