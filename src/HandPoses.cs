/*
 * Pins the left support hand of avatars holding either long gun onto a grip point on the weapon
 * model, using a FinalIK limb solver. BindAvatar creates one SupportState per avatar animation,
 * and a postfix on AvatarAnimation.LateUpdate applies the IK after each animation pass. The state
 * is dropped once the avatar no longer holds that equippable or an update throws. Release puts
 * back the solver's earlier target and weights. Separate equip and unequip patches track which
 * first-person ranged weapon is a long gun.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppRootMotion;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
namespace ScheduleIEndgameArsenal;
internal static partial class HandPoses
{
 /// <summary>
 /// Keyed by the AvatarAnimation's native pointer, which is the same key AfterAvatarAnimation looks
 /// up through __instance.Pointer.
 /// </summary>
 private static readonly Dictionary<IntPtr,SupportState> Avatars=new();
 private static Equippable_RangedWeapon? firstPersonWeapon;
 private static SupportState? firstPersonState;
 /// <summary>
 /// Counts update failures so Warn logs only the first three; Reset sets it back to zero.
 /// </summary>
 private static int failures;
 public static void Initialize(HarmonyLib.Harmony harmony)
 {
  harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon),"Equip"),postfix:Patch(nameof(AfterEquip)));
  harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon),"Unequip"),prefix:Patch(nameof(BeforeUnequip)));
  harmony.Patch(AccessTools.Method(typeof(ViewmodelAvatar),"SetBoneTransforms"),postfix:Patch(nameof(AfterViewmodelTransforms)));
  harmony.Patch(AccessTools.Method(typeof(AvatarAnimation),"LateUpdate"),postfix:Patch(nameof(AfterAvatarAnimation)));
 }
 private static HarmonyMethod Patch(string name) => new(typeof(HandPoses),name);
 /// <summary>
 /// Only these two weapon ids get a support-hand pose; a null spec gives false.
 /// </summary>
 internal static bool IsLongGun(WeaponSpec? spec) => spec?.Id=="eg_m4"||spec?.Id=="eg_sniper";
 /// <summary>
 /// Any previous first-person state is cleared before the new weapon is recorded, so a non-long-gun
 /// equip leaves nothing tracked.
 /// </summary>
 private static void AfterEquip(Equippable_RangedWeapon __instance) { ClearFirstPerson(); if(IsLongGun(WeaponBehavior.GetSpec(__instance))) firstPersonWeapon=__instance; }
 /// <summary>
 /// Native pointers are compared, so only unequipping the tracked weapon clears it.
 /// </summary>
 private static void BeforeUnequip(Equippable_RangedWeapon __instance) { if(firstPersonWeapon!=null&&firstPersonWeapon.Pointer==__instance.Pointer) ClearFirstPerson(); }
 internal static void BindAvatar(AvatarEquippable equippable,WeaponSpec spec,Transform model)
 {
  var avatar=equippable.avatar; if(!IsLongGun(spec)||avatar?.Animation==null)return;
  // An existing state for the same avatar and model is kept. Otherwise it is released first,
  // because the new state's constructor snapshots the solver's current target and weights as the
  // values to restore later.
  var key=avatar.Animation.Pointer; if(Avatars.TryGetValue(key,out var state)){if(state.Matches(avatar,model))return;state.Release();}
  // When no usable arm chain is found, no entry is stored and the avatar is left unposed.
  var created=SupportState.TryCreate(avatar,avatar.Animation._animator,model,spec,equippable); if(created!=null)Avatars[key]=created;
 }
 internal static void ClearAvatar(Avatar? avatar) { if(avatar?.Animation==null||!Avatars.Remove(avatar.Animation.Pointer,out var state))return; state.Release(); }
 private static void AfterAvatarAnimation(AvatarAnimation __instance)
 {
  if(!Avatars.TryGetValue(__instance.Pointer,out var state))return;
  // An avatar that switched equippables has its solver restored and its entry removed, so later
  // frames skip it.
  try { if(!state.IsEquipped()){state.Release();Avatars.Remove(__instance.Pointer);return;}state.Apply(); }
  catch(Exception ex){state.Release();Avatars.Remove(__instance.Pointer);Warn(ex);}
 }
 public static void Reset() { ClearFirstPerson();foreach(var state in Avatars.Values)state.Release();Avatars.Clear();failures=0; }
 private static void ClearFirstPerson(){firstPersonState?.Release();firstPersonState=null;firstPersonWeapon=null;}
 /// <summary>
 /// The post-increment logs when failures is 0, 1 or 2 and stays silent afterwards.
 /// </summary>
 private static void Warn(Exception ex) { if(failures++<3)MelonLogger.Warning("Long-gun support hand could not update: "+ex.GetType().Name+": "+ex.Message); }

 private sealed class SupportState
 {
  private readonly Avatar avatar;private readonly Transform model;private readonly AvatarEquippable equippable;private readonly IKSolverLimb solver;private readonly Transform palm;private readonly Transform wristTarget;private readonly Transform wrist;private readonly Vector3 palmOffset;
  /// <summary>
  /// Snapshot of the solver taken at construction; Release writes these back.
  /// </summary>
  private readonly Transform? oldTarget;private readonly Vector3 oldPosition;private readonly Quaternion oldRotation;private readonly float oldPositionWeight;private readonly float oldRotationWeight;
  /// <summary>
  /// applied records whether Apply has written to the solver since the last Release. blend is the
  /// IK weight, ramping from 0 to 1.
  /// </summary>
  private bool applied;private float blend;
  private SupportState(Avatar avatar,Transform model,WeaponSpec spec,AvatarEquippable equippable,IKSolverLimb solver)
  {
   this.avatar=avatar;this.model=model;this.equippable=equippable;this.solver=solver;
   wrist=solver.bone3.transform;
   // The hand's alignment point is stored in wrist-local space, so Apply can place the wrist where
   // that point lands on the palm marker.
   palmOffset=avatar.LeftHandAlignmentPoint!=null?wrist.InverseTransformPoint(avatar.LeftHandAlignmentPoint.position):Vector3.zero;
   palm=Child(model,"ArsenalSupportPalm");
   // Each gun has its own grip position in the model's local space.
   palm.localPosition=spec.Id=="eg_m4"?new(0,.07f,.255f):new(0,.057f,.292f);
   wristTarget=Child(model,"ArsenalSupportWrist");
   oldTarget=solver.target;oldPosition=solver.IKPosition;oldRotation=solver.IKRotation;oldPositionWeight=solver.IKPositionWeight;oldRotationWeight=solver.IKRotationWeight;
  }
  public static SupportState? TryCreate(Avatar avatar,Animator? animator,Transform model,WeaponSpec spec,AvatarEquippable equippable)
  {
   // The body IK's existing left-hand solver is preferred. If its bones are missing, a standalone
   // limb solver is built from the IK references or, failing those, the humanoid animator's bones.
   var body=avatar.Animation?._ikController?.BodyIK;var solver=body?.GetGoalIK(AvatarIKGoal.LeftHand);
   if(solver?.bone1?.transform==null||solver.bone2?.transform==null||solver.bone3?.transform==null)
   {
    var references=body?.references;var upper=references?.leftUpperArm;var lower=references?.leftForearm;var wrist=references?.leftHand;
    if((upper==null||lower==null||wrist==null)&&animator!=null&&animator.isHuman)
    {
     upper=animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);lower=animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);wrist=animator.GetBoneTransform(HumanBodyBones.LeftHand);
    }
    if(upper==null||lower==null||wrist==null)return null;
    solver=new IKSolverLimb{goal=AvatarIKGoal.LeftHand,bendModifier=IKSolverLimb.BendModifier.Animation,bendModifierWeight=1};
    if(!solver.SetChain(upper,lower,wrist,avatar.transform))return null;
    solver.SetBendPlaneToCurrent();
   }
   // A reused body solver may already be initiated; only an uninitiated one is initiated here.
   if(!solver.initiated)solver.Initiate(avatar.transform);
   return new(avatar,model,spec,equippable,solver);
  }
  public bool Matches(Avatar candidate,Transform candidateModel)=>avatar==candidate&&model==candidateModel;
  public bool IsEquipped()=>avatar!=null&&model!=null&&equippable!=null&&avatar.CurrentEquippable!=null&&avatar.CurrentEquippable.Pointer==equippable.Pointer;
  public void Apply()
  {
   var ranged=equippable?.TryCast<AvatarRangedWeapon>();
   // The pose is dropped while ragdolled, culled, seated, standing up, reloading, or before the
   // equip time has passed. Release also zeroes blend, so the hand eases back in afterwards.
   if(avatar==null||model==null||wrist==null||avatar.Ragdolled||avatar.IsCulled||avatar.Animation?.IsSeated==true||avatar.Animation?.StandUpAnimationPlaying==true||(ranged!=null&&(ranged.isReloading||ranged.timeEquipped<ranged.EquipTime)))
   {
    Release();
    return;
   }
   // At 7 units per second, the weight reaches full strength after about 0.14 seconds.
   blend=Mathf.MoveTowards(blend,1,Time.deltaTime*7);
   // Subtracting the world-space palm offset puts the alignment point, not the wrist bone, on the
   // palm marker. The rotation target is the wrist's current rotation.
   wristTarget.position=palm.position-wrist.TransformVector(palmOffset);wristTarget.rotation=wrist.rotation;
   solver.target=wristTarget;solver.IKPosition=wristTarget.position;solver.IKRotation=wristTarget.rotation;
   solver.IKPositionWeight=blend;solver.IKRotationWeight=blend;
   applied=true;
   solver.Update();
  }
  public void Release()
  {
   blend=0;if(!applied||solver==null)return;applied=false;
   // If something else has retargeted the solver since Apply, its settings are left alone.
   if(solver.target!=wristTarget)return;
   solver.target=oldTarget;solver.IKPosition=oldPosition;solver.IKRotation=oldRotation;solver.IKPositionWeight=oldPositionWeight;solver.IKRotationWeight=oldRotationWeight;
  }
  /// <summary>
  /// Helper markers are looked up by name first, so binding the same model again reuses them
  /// instead of adding duplicates.
  /// </summary>
  private static Transform Child(Transform parent,string name)
  {var result=parent.Find(name);if(result!=null)return result;result=new GameObject(name).transform;result.SetParent(parent,false);return result;}
 }
}
