/*
 * Renders a 256-pixel sprite with a transparent background of a weapon or ammo model, using the
 * game's RuntimePreviewGenerator. It saves the generator's static settings, then builds the model,
 * a hidden orthographic camera and two directional lights on the preview layer. The camera is
 * framed from the model's bounds, and the render is checked for visible pixels and clear corners
 * before the texture is wrapped in a sprite. The finally block restores each saved setting and
 * destroys the temporary objects, whether rendering succeeded or threw.
 */
using System;
using Il2Cpp;
using UnityEngine;
namespace ScheduleIEndgameArsenal;
internal static class ModelIcons
{
 private const int Resolution=256;
 internal static Sprite Render(string id,bool ammo)
 {
  // The generator's settings are static, so each one is saved here and written back in finally.
  var savedDirection=RuntimePreviewGenerator.PreviewDirection;var savedPadding=RuntimePreviewGenerator.Padding;var savedBackground=RuntimePreviewGenerator.BackgroundColor;var savedOrthographic=RuntimePreviewGenerator.OrthographicMode;var savedBounds=RuntimePreviewGenerator.UseLocalBounds;var savedSuper=RuntimePreviewGenerator.RenderSupersampling;var savedReadable=RuntimePreviewGenerator.MarkTextureNonReadable;var savedPreviewCamera=RuntimePreviewGenerator.PreviewRenderCamera;var savedRenderCamera=RuntimePreviewGenerator.renderCamera;var savedCamPos=RuntimePreviewGenerator.CamPos;var savedCamRot=RuntimePreviewGenerator.CamRot;
  GameObject? stage=null;GameObject? lights=null;GameObject? previewCameraObject=null;Texture2D? texture=null;Camera? camera=null;Bounds bounds=default;
  try
  {
   stage=ammo?WeaponVisuals.BuildAmmo(id,null):WeaponVisuals.Build(id,null);
   stage.hideFlags=HideFlags.HideAndDontSave;
   // Ammo and weapons are tilted by different angles before rendering.
   stage.transform.rotation=ammo?Quaternion.Euler(-28f,0f,0f):Quaternion.Euler(-32f,0f,0f);
   stage.transform.position=RuntimePreviewGenerator.PREVIEW_POSITION;
   // The texture is left readable so GetPixels32 can inspect it below; it is made non-readable
   // only after the checks pass.
   RuntimePreviewGenerator.PreviewDirection=new(-1f,-.18f,-.15f);RuntimePreviewGenerator.Padding=.12f;RuntimePreviewGenerator.BackgroundColor=Color.clear;RuntimePreviewGenerator.OrthographicMode=true;RuntimePreviewGenerator.UseLocalBounds=false;RuntimePreviewGenerator.RenderSupersampling=2f;RuntimePreviewGenerator.MarkTextureNonReadable=false;
   // Moving the model onto the preview layer lets the camera and lights, which are masked to that
   // layer, see only this model.
   RuntimePreviewGenerator.SetLayerRecursively(stage.transform);
   previewCameraObject=new("EndgameArsenal_PortraitCamera");previewCameraObject.hideFlags=HideFlags.HideAndDontSave;
   camera=previewCameraObject.AddComponent<Camera>();
   // The camera stays disabled, so it renders only when the generator asks rather than every
   // frame.
   camera.enabled=false;camera.orthographic=true;camera.aspect=1f;camera.cullingMask=1<<RuntimePreviewGenerator.PREVIEW_LAYER;
   camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=Color.clear;camera.nearClipPlane=.01f;camera.allowHDR=false;camera.allowMSAA=false;
   camera.transform.rotation=Quaternion.LookRotation(RuntimePreviewGenerator.PreviewDirection,Vector3.up);
   // Bounds are measured along the camera's rotation so the orthographic frame fits the model as
   // seen from that direction.
   if(!RuntimePreviewGenerator.CalculateBounds(stage.transform,true,camera.transform.rotation,ref bounds))throw new InvalidOperationException("Item portrait model has no visible render bounds.");
   RuntimePreviewGenerator.CalculateCameraPosition(camera,bounds,RuntimePreviewGenerator.Padding);
   // The prepared camera and its pose are handed to the generator's static fields; finally
   // restores the earlier ones.
   RuntimePreviewGenerator.PreviewRenderCamera=camera;RuntimePreviewGenerator.CamPos=camera.transform.position;RuntimePreviewGenerator.CamRot=camera.transform.rotation;
   ValidateFraming(camera,stage.transform);
   lights=new("EndgameArsenal_PortraitLighting");lights.hideFlags=HideFlags.HideAndDontSave;
   // A brighter key light and a dimmer fill light, each pointing from a different direction.
   AddLight(lights.transform,"Key",new(45,-45,0),1.55f);AddLight(lights.transform,"Fill",new(325,145,0),.65f);
   texture=RuntimePreviewGenerator.GenerateModelPreview(stage.transform,Resolution,Resolution,false,true);
   if(texture==null)throw new InvalidOperationException("Native item portrait renderer returned no texture.");
   bool visibleCoverage=false;
   var pixels=texture.GetPixels32();
   // Any pixel with alpha above 32 counts as visible content.
   foreach(var pixel in pixels)if(pixel.a>32){visibleCoverage=true;break;}
   if(!visibleCoverage)throw new InvalidOperationException("Native item portrait renderer returned a blank image for "+id+"; model layer and camera framing were validated.");
   // Three corners are checked: GetPixels32 starts at the bottom row, so index 0 is bottom-left,
   // width-1 is bottom-right, and the last index is top-right.
   if(pixels[0].a>8||pixels[texture.width-1].a>8||pixels[pixels.Length-1].a>8)throw new InvalidOperationException("Native item portrait renderer did not preserve the transparent background.");
   texture.name=id+(ammo?"_ammo":"_weapon")+"_ModelPortrait";
   texture.hideFlags=HideFlags.HideAndDontSave;
   texture.filterMode=FilterMode.Bilinear;
   texture.wrapMode=TextureWrapMode.Clamp;
   // Uploads the pixels without mipmaps and frees the CPU-side copy.
   texture.Apply(false,true);
   // With 256 pixels per unit, the sprite is one unit wide, with its pivot at the center.
   var sprite=Sprite.Create(texture,new(0,0,texture.width,texture.height),new(.5f,.5f),Resolution);
   sprite.name=texture.name+"_Sprite";
   sprite.hideFlags=HideFlags.HideAndDontSave;
   // Clearing the local keeps finally from destroying the texture the returned sprite now uses.
   texture=null;
   return sprite;
  }
  finally
  {
   RuntimePreviewGenerator.PreviewDirection=savedDirection;RuntimePreviewGenerator.Padding=savedPadding;RuntimePreviewGenerator.BackgroundColor=savedBackground;RuntimePreviewGenerator.OrthographicMode=savedOrthographic;RuntimePreviewGenerator.UseLocalBounds=savedBounds;RuntimePreviewGenerator.RenderSupersampling=savedSuper;RuntimePreviewGenerator.MarkTextureNonReadable=savedReadable;RuntimePreviewGenerator.PreviewRenderCamera=savedPreviewCamera;RuntimePreviewGenerator.renderCamera=savedRenderCamera;RuntimePreviewGenerator.CamPos=savedCamPos;RuntimePreviewGenerator.CamRot=savedCamRot;
   // Destroy is deferred until the end of the frame, so each object is deactivated first to keep
   // it from rendering or lighting anything in the meantime.
   if(previewCameraObject!=null){previewCameraObject.SetActive(false);UnityEngine.Object.Destroy(previewCameraObject);}
   if(lights!=null){lights.SetActive(false);UnityEngine.Object.Destroy(lights);}
   if(stage!=null){stage.SetActive(false);UnityEngine.Object.Destroy(stage);}
   if(texture!=null)UnityEngine.Object.Destroy(texture);
  }
 }
 /// <summary>
 /// Throws if any active renderer sits on a layer the camera culls, or if no renderer's bounds
 /// center lies in front of the near plane and inside the 0 to 1 viewport square.
 /// </summary>
 private static void ValidateFraming(Camera camera,Transform model)
 {
  bool visible=false;
  foreach(var renderer in model.GetComponentsInChildren<Renderer>(true))
  {
   if(!renderer.enabled||!renderer.gameObject.activeInHierarchy)continue;
   if((camera.cullingMask&(1<<renderer.gameObject.layer))==0)throw new InvalidOperationException("Item portrait camera excludes a model renderer's layer.");
   var point=camera.WorldToViewportPoint(renderer.bounds.center);
   if(point.z>camera.nearClipPlane&&point.x>=0&&point.x<=1&&point.y>=0&&point.y<=1)visible=true;
  }
  if(!visible)throw new InvalidOperationException("Item portrait model is outside its calculated camera frame.");
 }
 /// <summary>
 /// Each light is directional, casts no shadows and affects only the preview layer, so the portrait
 /// lighting leaves the game scene untouched.
 /// </summary>
 private static void AddLight(Transform parent,string name,Vector3 rotation,float intensity)
 {
  var light=new GameObject(name).transform; light.SetParent(parent,false); light.rotation=Quaternion.Euler(rotation);
  var component=light.gameObject.AddComponent<Light>(); component.type=LightType.Directional;component.color=Color.white;component.intensity=intensity;component.shadows=LightShadows.None;component.cullingMask=1<<RuntimePreviewGenerator.PREVIEW_LAYER;
 }
}
