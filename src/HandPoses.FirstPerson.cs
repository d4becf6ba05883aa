using System;
using Il2CppScheduleOne.PlayerScripts;
namespace ScheduleIEndgameArsenal;
internal static partial class HandPoses
{
 /// <summary>
 /// Runs after the viewmodel has posed its bones, so the solved left arm replaces that pose for the
 /// frame. The state is built once per equip from the viewmodel's own avatar.
 /// </summary>
 private static void AfterViewmodelTransforms(ViewmodelAvatar __instance)
 {
  if(firstPersonWeapon==null)return;
  try
  {
   // The hand lets go during a reload and takes the grip again afterwards.
   if(firstPersonWeapon.IsReloading){firstPersonState?.Release();return;}
   if(firstPersonState==null)
   {
    var avatar=__instance.Avatar;var spec=WeaponBehavior.GetSpec(firstPersonWeapon);var model=firstPersonWeapon.transform.Find(spec.Id+"_OriginalModel");
    // With no arm chain to bind, the weapon is dropped so the bind is not retried every frame.
    firstPersonState=SupportState.TryCreate(avatar,avatar.Animation?._animator,model,spec,null);if(firstPersonState==null){ClearFirstPerson();return;}
   }
   firstPersonState.Apply();
  }
  catch(Exception ex){ClearFirstPerson();Warn(ex);}
 }
}
