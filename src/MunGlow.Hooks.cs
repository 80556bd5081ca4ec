/*
 * Adds a flight-scene toolbar button that toggles the MunGlow panel. It uses the shared
 * MunGlowToolbar when that accepts the configuration, and otherwise falls back to a stock
 * AppLauncher button. The static methods with Harmony-style __instance/__0 parameters wrap EVE
 * cloud and ocean rendering. Begin finds raymarched cloud materials by reflection, snapshots their
 * native uniforms into saved with Capture, and then overrides them with Apply. The solar-uniform
 * hooks, camera callbacks and Restore keep those overrides from leaking into the native baseline
 * or into other cameras. State is shared through the static instance, saved, ownerCamera,
 * ownerRenderer, rendering and the suspended stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using UnityEngine;
using HarmonyLib;
using KSP.UI.Screens;
public sealed partial class MunGlow : MonoBehaviour {
 /// <summary>
 /// Matching is trimmed and case-insensitive, and "Off" is an alias for "None". Null, empty or
 /// unrecognised text yields "Auto"; for example " blizzy " becomes "Blizzy" and "xyz" becomes
 /// "Auto".
 /// </summary>
 static string NormalizeToolbarMode(string value){if(string.IsNullOrEmpty(value))return "Auto";string mode=value.Trim();if(mode.Equals("Stock",StringComparison.OrdinalIgnoreCase))return"Stock";if(mode.Equals("Blizzy",StringComparison.OrdinalIgnoreCase))return"Blizzy";if(mode.Equals("None",StringComparison.OrdinalIgnoreCase)||mode.Equals("Off",StringComparison.OrdinalIgnoreCase))return"None";return"Auto";}
 /// <summary>
 /// The shared toolbar is tried first, and a true result from Configure ends the method with the
 /// stock path untouched. The stock button is built only when Configure returns false or throws,
 /// and only if a button is wanted.
 /// </summary>
 void CreateToolbarButton(){bool wanted=toolbarButton&&toolbarMode!="None";try{
   // When Configure succeeds with wanted false, usingSharedToolbar stays false, so
   // SyncToolbarState pushes nothing to the shared toolbar.
   if(MunGlowToolbar.Configure(wanted,toolbarMode)){usingSharedToolbar=wanted;
    MunGlowToolbar.Opened=ToolbarOpen;
    MunGlowToolbar.Closed=ToolbarClose;
    SyncToolbarState();return;
   }
 }catch(Exception e){UnityEngine.Debug.LogWarning("[MunGlow] ToolbarController integration failed; falling back to stock AppLauncher: "+e.Message);}
 // Reached only after Configure returned false or threw.
 if(wanted)CreateStockToolbarButton();}
 void CreateStockToolbarButton(){
  // The flag makes the handler registration happen once across repeated calls. RemoveToolbarButton
  // removes the handlers and clears the flag.
  if(!stockToolbarEventsRegistered){GameEvents.onGUIApplicationLauncherReady.Add(OnAppLauncherReady);GameEvents.onGUIApplicationLauncherDestroyed.Add(OnAppLauncherDestroyed);stockToolbarEventsRegistered=true;}
  // This direct call covers a launcher that is already ready, and the Ready event covers one that
  // becomes ready later.
  OnAppLauncherReady();}
 void OnAppLauncherReady(){
  // A non-null stockToolbarButton returns early, so repeated Ready events never add a second
  // button.
  if(!toolbarButton||toolbarMode=="None"||stockToolbarButton!=null||!ApplicationLauncher.Ready)return;
  // Icons are loaded once and cached, and RemoveToolbarButton destroys them.
  if(stockToolbarIconActive==null)stockToolbarIconActive=LoadToolbarIcon("munglow_38_active.png",38);
  if(stockToolbarIconInactive==null)stockToolbarIconInactive=LoadToolbarIcon("munglow_38_inactive.png",38);
  // When both icon files fail to load, the button still gets a plain white texture.
  Texture texture=panel?stockToolbarIconActive:stockToolbarIconInactive;if(texture==null)texture=Texture2D.whiteTexture;
  stockToolbarButton=ApplicationLauncher.Instance.AddModApplication(ToolbarOpen,ToolbarClose,null,null,null,null,ApplicationLauncher.AppScenes.FLIGHT,texture);
  SyncToolbarState();UnityEngine.Debug.Log("[MunGlow] Stock AppLauncher toolbar button created.");}
 /// <summary>
 /// Returns null when the file is missing or loading throws, and callers treat null as "no icon".
 /// fallbackSize is only the starting texture size, because LoadImage resizes the texture to the
 /// decoded image.
 /// </summary>
 Texture2D LoadToolbarIcon(string fileName,int fallbackSize){try{
   string path=Path.Combine(KSPUtil.ApplicationRootPath,"GameData/MunGlow/Icons/"+fileName);
   if(!File.Exists(path)){UnityEngine.Debug.LogWarning("[MunGlow] Toolbar icon not found: "+path);return null;}
   Texture2D icon=new Texture2D(fallbackSize,fallbackSize,TextureFormat.ARGB32,false);
   // Apply(false,false) uploads the pixels without updating mipmaps and keeps the texture
   // readable.
   icon.name="MunGlow_"+fileName;icon.LoadImage(File.ReadAllBytes(path));icon.Apply(false,false);return icon;
 }catch(Exception e){UnityEngine.Debug.LogWarning("[MunGlow] Toolbar icon load failed: "+e.Message);return null;}}
 void ToolbarOpen(){panel=true;SyncToolbarState();}
 /// <summary>
 /// Closing goes through RequestSettingsClose rather than clearing panel here, and then syncs with
 /// whatever panel holds afterwards.
 /// </summary>
 void ToolbarClose(){RequestSettingsClose();SyncToolbarState();}
 void SyncToolbarState(){
  try{if(usingSharedToolbar)MunGlowToolbar.SetState(panel);
   if(stockToolbarButton!=null){
    // The false argument stops the launcher from calling ToolbarOpen or ToolbarClose back, so
    // syncing cannot recurse.
    if(panel)stockToolbarButton.SetTrue(false);else stockToolbarButton.SetFalse(false);
    Texture2D icon=panel?stockToolbarIconActive:stockToolbarIconInactive;
    // A missing icon leaves the button's current texture in place.
    if(icon!=null)stockToolbarButton.SetTexture(icon);
   }
  }catch(Exception e){UnityEngine.Debug.LogWarning("[MunGlow] Toolbar state sync failed: "+e.Message);}}
 void RemoveToolbarButton(){
  if(stockToolbarButton!=null&&ApplicationLauncher.Instance!=null){
   // Any exception from removal is ignored, and the reference is cleared regardless.
   try{ApplicationLauncher.Instance.RemoveModApplication(stockToolbarButton);}catch{}
   stockToolbarButton=null;
  }
  if(stockToolbarEventsRegistered){GameEvents.onGUIApplicationLauncherReady.Remove(OnAppLauncherReady);GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnAppLauncherDestroyed);stockToolbarEventsRegistered=false;}
  if(stockToolbarIconActive!=null){Destroy(stockToolbarIconActive);stockToolbarIconActive=null;}
  if(stockToolbarIconInactive!=null){Destroy(stockToolbarIconInactive);stockToolbarIconInactive=null;}}
 /// <summary>
 /// The button dies with the launcher. Clearing the reference lets the next OnAppLauncherReady
 /// build a new one instead of returning early.
 /// </summary>
 void OnAppLauncherDestroyed(){stockToolbarButton=null;}
 void OnSceneLoadRequested(GameScenes scene){RemoveToolbarButton();}
 static HarmonyMethod Hook(string name){return new HarmonyMethod(typeof(MunGlow).GetMethod(name,Flags));}
 /// <summary>
 /// Throws at lookup time, so an absent target method is reported immediately rather than when the
 /// patch runs.
 /// </summary>
 static MethodInfo Require(Type t,string name){MethodInfo m=t.GetMethod(name,Flags);if(m==null)throw new MissingMethodException(t.FullName,name);return m;}
 /// <summary>
 /// Searches every loaded assembly in order and returns the first match, or null if none has the
 /// type.
 /// </summary>
 static Type FindType(string name){foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()){Type t=a.GetType(name,false);if(t!=null)return t;}return null;}
 /// <summary>
 /// Tries a field first, then a readable property. A null object gives null; a missing member
 /// throws MissingFieldException, which the callers here catch and route to Fail.
 /// </summary>
 static object Field(object o,string name){
  if(o==null)return null;Type t=o.GetType();
  FieldInfo f=t.GetField(name,Flags);
  if(f!=null)return f.GetValue(o);
  PropertyInfo p=t.GetProperty(name,Flags);
  if(p!=null&&p.CanRead)return p.GetValue(o,null);
  throw new MissingFieldException(t.FullName,name);
 }
 /// <summary>
 /// When the renderer is preparing the camera that owns the current patch, the native values are
 /// put back first.
 /// </summary>
 public static void BeforeCloudPreparation(object __instance){
  if(instance==null||instance.broken||!instance.rendering)return;
  try{if(Field(__instance,"targetCamera") as Camera==instance.ownerCamera)instance.Restore();}catch(Exception e){instance.Fail(e);}
 }
 /// <summary>
 /// Effects are prepared only for the main flight camera, after the startup delay, and while the
 /// renderer reports renderingEnabled. Begin runs in every case and applies its own checks.
 /// </summary>
 public static void AfterCloudPreRender(object __instance){
  if(instance==null||instance.broken||instance.solverBroken)return;
  try{Camera camera=Field(__instance,"targetCamera") as Camera;
   if(FlightCamera.fetch!=null&&camera==FlightCamera.fetch.mainCamera&&Time.unscaledTime>=instance.flightStartTime+instance.cloudStartupDelay&&(bool)Field(__instance,"renderingEnabled"))instance.cinematicEffects.Prepare(__instance,camera,instance.lighting,instance.on&&!instance.broken&&HighLogic.LoadedSceneIsFlight);
   instance.Begin(__instance);
  }catch(Exception e){instance.Fail(e);}
 }
 /// <summary>
 /// Ocean glints start only after the startup delay. The depth notification also needs
 /// renderingEnabled.
 /// </summary>
 public static void AfterOceanEnabled(object __instance){if(instance==null||instance.broken||instance.solverBroken)return;if(Time.unscaledTime>=instance.flightStartTime+instance.cloudStartupDelay)instance.oceanGlints.Begin(__instance);Camera camera=Field(__instance,"targetCamera") as Camera;
  if((bool)Field(__instance,"renderingEnabled"))instance.cinematicEffects.OceanDepthAvailable(camera);}
 public static void AfterOceanCameraUniforms(Material __0,Camera __1){if(instance!=null)instance.oceanGlints.RefreshCameraUniforms(__0,__1);}
 /// <summary>
 /// Restores only when the renderer that finished is the one Begin patched with.
 /// </summary>
 public static void AfterCloudRender(object __instance){if(instance==null)return;try{if(__instance==instance.ownerRenderer)instance.Restore();}catch(Exception e){instance.Fail(e);}}
 /// <summary>
 /// A Harmony finalizer: it returns the exception unchanged, so the exception still propagates, but
 /// the patched materials are restored first.
 /// </summary>
 public static Exception RenderFinalizer(Exception __exception){if(__exception!=null&&instance!=null)instance.Restore();return __exception;}
 /// <summary>
 /// Before the renderer writes its sun uniforms, the saved native values go back in, so the
 /// renderer starts from originals. AfterSolarUniforms then treats what the renderer wrote as the
 /// new baseline.
 /// </summary>
 public static void BeforeSolarUniforms(Material __0){
  if(instance==null||__0==null||!instance.rendering)return;Saved s;
  if(!instance.saved.TryGetValue(__0,out s))return;
  try{WriteSaved(__0,s);}catch(Exception e){instance.Fail(e);}
 }
 public static void AfterSolarUniforms(Material __0){
  if(instance==null||__0==null||!instance.rendering||!instance.saved.ContainsKey(__0))return;
  // The layer is carried over from the old entry. Capture runs before Apply, so the override never
  // becomes the baseline.
  try{instance.saved[__0]=Capture(__0,instance.saved[__0].layer);instance.refreshCount++;instance.Apply(__0);}catch(Exception e){instance.Fail(e);}
 }
 /// <summary>
 /// Phase vectors are read only when the phase adapter is available. hasSkylight is true in that
 /// case even without a HasProperty check, so a material with no phase adapter and no
 /// skylightMultiplier never has skylight read.
 /// </summary>
 static Saved Capture(Material mat,CloudLayerState layer){
  Saved s=new Saved();s.layer=layer;s.lightSteps=mat.GetInt("lightMarchSteps");s.lightStepSize=mat.GetFloat("stepSizeLight");
  s.direction=mat.GetVector("_Sun_WorldSunDir");s.color=mat.GetColor("_sunColor");s.floats=new float[FloatNames.Length];s.keywords=new bool[Keywords.Length];
  s.hasPhase=instance!=null&&instance.phaseAdapterAvailable;
  // A null diffuseScope means WriteSaved has nothing of that kind to restore.
  s.diffuseScope=RealismCloudBridge.Capture(mat);
  if(s.hasPhase){s.directPhase=mat.GetVector("directPhaseFunctionProperties");s.multiplePhase=mat.GetVector("multiplePhaseFunctionProperties");
   s.eveDirection=mat.GetVector(instance.eveDirectionId);}
  s.hasSkylight=s.hasPhase||mat.HasProperty("skylightMultiplier");
  if(s.hasSkylight)s.skylight=mat.GetFloat("skylightMultiplier");
  for(int i=0;i<FloatNames.Length;i++)s.floats[i]=mat.GetFloat(FloatNames[i]);
  for(int i=0;i<Keywords.Length;i++)s.keywords[i]=mat.IsKeywordEnabled(Keywords[i]);
  return s;
 }
 /// <summary>
 /// Writes back what Capture read. Light-march settings are written only when the profile's
 /// LightMarchSteps and the captured steps are both positive; for example, captured steps of 0
 /// leave the material's current value alone.
 /// </summary>
 static void WriteSaved(Material mat,Saved s){
  if(s.diffuseScope!=null)s.diffuseScope.Restore(mat);
  mat.SetVector("_Sun_WorldSunDir",s.direction);mat.SetColor("_sunColor",s.color);
  if(s.layer!=null&&s.layer.profile.LightMarchSteps>0&&s.lightSteps>0){mat.SetInt("lightMarchSteps",s.lightSteps);mat.SetFloat("stepSizeLight",s.lightStepSize);}
  if(s.hasPhase){mat.SetVector("directPhaseFunctionProperties",s.directPhase);mat.SetVector("multiplePhaseFunctionProperties",s.multiplePhase);mat.SetVector(instance.eveDirectionId,s.eveDirection);}
  if(s.hasSkylight)mat.SetFloat("skylightMultiplier",s.skylight);
  for(int i=0;i<FloatNames.Length;i++)mat.SetFloat(FloatNames[i],s.floats[i]);
  // Each keyword is set explicitly on or off, so the material's keyword set matches the snapshot
  // exactly.
  for(int i=0;i<Keywords.Length;i++)if(s.keywords[i])mat.EnableKeyword(Keywords[i]);else mat.DisableKeyword(Keywords[i]);
 }
 void BeforeCamera(Camera camera){
  // Receiver lights and post-processing are told about every camera. They are active only in
  // flight, outside map view and for a flight camera.
  bool active=on&&!broken&&HighLogic.LoadedSceneIsFlight&&!MapView.MapIsEnabled&&IsFlightCamera(camera);
  receiverLights.BeginCamera(camera,active);
  postProcessing.BeginCamera(camera,active);
  if(FlightCamera.fetch!=null&&camera==FlightCamera.fetch.mainCamera&&Time.unscaledTime>=flightStartTime+cloudStartupDelay)cinematicEffects.Prepare(null,camera,lighting,active&&!solverBroken);
  // Only a camera other than the owner that starts while a patch is live is suspended.
  if(!rendering||camera==ownerCamera)return;
  Suspended pass=new Suspended();pass.child=camera;pass.owner=ownerCamera;pass.renderer=ownerRenderer;
  // The copy is taken before Restore, so the pass keeps its own material list whatever Restore
  // does to saved.
  pass.state=new Dictionary<Material,Saved>(saved);
  Restore();suspended.Push(pass);
 }
 /// <summary>
 /// Restores when the owner camera ends. If the ending camera matches the top of the suspended
 /// stack, the pass is popped and the owner's patch resumes.
 /// </summary>
 void EndCamera(Camera camera){
  receiverLights.EndCamera(camera);
  postProcessing.EndCamera(camera);
  oceanGlints.EndCamera(camera);
  if(camera==ownerCamera)Restore();
  if(suspended.Count==0||suspended.Peek().child!=camera)return;
  // The pass is popped even when resuming is skipped because the mod is broken or off, cloud
  // lighting is off, or the owner is null.
  Suspended pass=suspended.Pop();if(broken||!on||!cloudLightingEnabled||pass.owner==null)return;
  try{
   ownerCamera=pass.owner;ownerRenderer=pass.renderer;rendering=true;
   lunarVolumeBound=lunarVolume!=null&&lunarVolume.Bind();
   foreach(KeyValuePair<Material,Saved> item in pass.state)
    if(item.Key!=null){saved[item.Key]=Capture(item.Key,item.Value.layer);Apply(item.Key);}
  }catch(Exception e){Fail(e);}
 }
 static bool IsFlightCamera(Camera camera){
  if(FlightCamera.fetch==null)return false;
  if(camera==FlightCamera.fetch.mainCamera)return true;
  // Besides the main camera, any camera in FlightCamera's "cameras" member counts as a flight
  // camera.
  Camera[] cameras=BodyCatalog.RuntimeObject(FlightCamera.fetch,"cameras") as Camera[];
  if(cameras!=null)for(int i=0;i<cameras.Length;i++)if(cameras[i]==camera)return true;
  return false;
 }
 /// <summary>
 /// Runs once per main-camera render. It resets counters, checks gates in order while recording
 /// status, gathers layers from Scatterer's EVE handler and the renderer's volumesAdded list,
 /// patches each one, and may build the lunar shadow volume.
 /// </summary>
 void Begin(object eveRenderer){
  Camera camera=Field(eveRenderer,"targetCamera") as Camera;
  if(!HighLogic.LoadedSceneIsFlight||FlightCamera.fetch==null||camera!=FlightCamera.fetch.mainCamera)return;
  scattererProbe.Inspect();
  peakCloudLuminance=0;appliedLayerCount=0;cloudCandidatesSeen=0;cloudMaterialsRecognized=0;layerDiagnostics.Clear();
  if(!(bool)Field(eveRenderer,"renderingEnabled")){status="EVE renderer disabled";return;}
  // Restore comes before the remaining early returns, so last frame's patch is undone even when
  // nothing is patched this frame.
  Restore();
  if(Time.unscaledTime<flightStartTime+cloudStartupDelay){status="Cloud lighting startup guard: waiting for EVE/Scatterer";return;}
  // With cloud moonlight off, patching still continues when the eclipse cloud amount exceeds .01.
  if(!on||(!cloudLightingEnabled&&cinematicEffects.EclipseCloudAmount<=.01f)||MapView.MapIsEnabled){status=!on?"MunGlow master OFF":!cloudLightingEnabled?"Cloud moonlight OFF":"Map view";return;}
  if(lighting.Host==null){status="No flight observer";return;}
  hostName=lighting.Host.name;
  // Each OptionalMember link yields null when the previous object or member is absent, leaving
  // clouds null.
  IDictionary clouds=OptionalMember(OptionalMember(scattererType==null?null:scattererType.GetProperty("Instance",Flags).GetValue(null,null),"EveReflectionHandler"),"EVECloudLayers") as IDictionary;
  IEnumerable items=clouds!=null&&clouds.Contains(hostName)?clouds[hostName] as IEnumerable:null;
  IList extraVolumes=OptionalMember(eveRenderer,"volumesAdded") as IList;
  if(items==null&&(extraVolumes==null||extraVolumes.Count==0)){status="No EVE cloud layers mapped for "+hostName+" (including volumesAdded)";return;}
  // The owner is set before patching, so the camera and solar hooks see the live patch.
  ownerCamera=camera;ownerRenderer=eveRenderer;rendering=true;
  if(items!=null)foreach(object item in items){
   Material mat=OptionalMember(item,"RaymarchedVolumetricsMaterial") as Material;
   string cloudName=OptionalMember(OptionalMember(item,"CloudObject"),"name") as string;
   PatchCloudMaterial(mat,cloudName,cloudProfiles.Find(hostName,cloudName),cloudAltitude);
  }
  if(extraVolumes!=null){
   int volumeIndex=0;
   foreach(object volume in extraVolumes){
    Material mat=OptionalMember(volume,"RaymarchedCloudMaterial") as Material;
    string cloudName=OptionalMember(OptionalMember(volume,"CloudObject"),"name") as string;
    if(string.IsNullOrEmpty(cloudName))cloudName=OptionalMember(volume,"Name") as string;
    if(string.IsNullOrEmpty(cloudName))cloudName="EVE volume #"+volumeIndex;
    double volumeAltitude=cloudAltitude;object sphere=OptionalMember(volume,"InnerSphereRadius");
    // The inner sphere radius minus the body radius gives the volume's altitude, which is used
    // only if finite, non-negative and below atmosphereDepth. For example, radius 600000 and inner
    // sphere 603000 give 3000.
    if(sphere!=null){double h=Convert.ToDouble(sphere,CultureInfo.InvariantCulture)-lighting.Host.Radius;if(GlowPhysics.Finite(h)&&h>=0&&h<lighting.Host.atmosphereDepth)volumeAltitude=h;}
    PatchCloudMaterial(mat,cloudName,cloudProfiles.Find(hostName,cloudName),volumeAltitude);
    volumeIndex++;
   }
  }
  lastRenderFrame=Time.frameCount;
  // When native partial-cloud lighting is kept for the eclipse, the lunar volume is not built.
  bool keepNative=EclipseCloudLightingPolicy.KeepNative(cinematicEffects.NativePartialCloudLighting,cinematicEffects.EclipsePreviewEnabled,cinematicEffects.EclipseRenderedCoverage,cinematicEffects.EclipseSunDiameterDeg,cinematicEffects.EclipseMoonDiameterDeg)&&cinematicEffects.EclipseCloudAmount>.01f;
  if(lunarVolume!=null&&lunarVolume.Enabled&&saved.Count>0&&!keepNative){
   CelestialBody source=null;double best=0;
   // Picks the source of the brightest fully blended, shadow-casting layer that has a target.
   // Because best starts at 0, zero-luminance layers never win; if none qualify, source stays
   // null.
   foreach(Saved s in saved.Values)if(s.layer.profile.Shadows&&s.layer.blend>=.99f&&s.layer.target!=null){double luminance=BodyCatalog.Luminance(s.layer.colour)*s.layer.profile.Intensity;if(luminance>best){best=luminance;source=s.layer.source;}}
   // The predicate limits the volume to materials lit by the chosen source. On success, every
   // saved material is reapplied to pick up the bound volume.
   if(lunarVolume.Build(eveRenderer,camera,lighting.Host,source,delegate(Material mat){Saved s;return saved.TryGetValue(mat,out s)&&s.layer.source==source&&s.layer.blend>=.99f&&s.layer.profile.Shadows;})){lunarVolumeBound=lunarVolume.Bind();foreach(Material mat in saved.Keys)Apply(mat);}
  }
  status="EVE raymarched materials lit: "+saved.Count+"; recognized="+cloudMaterialsRecognized+"/"+cloudCandidatesSeen+"; eclipse="+(cinematicEffects.EclipseRenderedCoverage*100).ToString("F2",CultureInfo.InvariantCulture)+"%; "+cinematicEffects.EclipseGeometryReport;
  // With no patched materials, this more diagnostic status replaces the one above.
  if(saved.Count==0)status="EVE patched 0; raymarch candidates="+cloudCandidatesSeen+", shader matched="+cloudMaterialsRecognized+"; check profile/eclipse coverage or renderer version.";
 }
 static object OptionalMember(object target,string name){
  if(target==null)return null;
  // Only missing members become null; other exceptions reach the caller.
  try{return OptionalRenderApi.Get(target,name);}catch(MissingMemberException){return null;}
 }
 void PatchCloudMaterial(Material mat,string name,CloudProfiles.Profile originalProfile,double fallbackHeight){
  if(mat==null)return;cloudCandidatesSeen++;
  if(mat.shader==null)return;
  string shaderName=mat.shader.name??"";
  // A material counts as raymarched by the exact shader name, or by a name containing
  // RaymarchCloud together with all three sun and skylight properties.
  bool raymarched=shaderName=="Scatterer-EVE/RaymarchCloud"||(shaderName.IndexOf("RaymarchCloud",StringComparison.OrdinalIgnoreCase)>=0&&mat.HasProperty("_sunColor")&&mat.HasProperty("_Sun_WorldSunDir")&&mat.HasProperty("skylightMultiplier"));
  if(!raymarched)return;
  cloudMaterialsRecognized++;
  // A material reached through two entries is patched once.
  if(saved.ContainsKey(mat))return;
  bool eclipseWanted=cinematicEffects.EclipseEnabled&&cinematicEffects.EclipseRenderedCoverage>.001f&&cinematicEffects.EclipseCloudGlow>0f&&cinematicEffects.EclipseCloudAmount>.01f;
  // Profiles that are disabled, or whose reason starts with "special effect" or "self-lit", are
  // never patched, even for an eclipse.
  if(originalProfile!=null&&(!originalProfile.Enabled||(originalProfile.Reason!=null&&(originalProfile.Reason.StartsWith("special effect")||originalProfile.Reason.StartsWith("self-lit")))))return;
  bool moonWanted=cloudLightingEnabled&&originalProfile!=null&&originalProfile.Eligible;
  if(!eclipseWanted&&!moonWanted)return;
  bool marchAllowed=mat.GetInt("lightMarchSteps")>0&&mat.GetFloat("lightMarchDistance")>0f;
  // Moonlight needs positive march steps and march distance. Eclipse correction can go ahead
  // without them.
  if(!marchAllowed&&!eclipseWanted)return;
  CloudProfiles.Profile profile=originalProfile;
  // An unprofiled volume gets a synthetic profile with Eligible false, so it is only ever
  // eclipse-corrected.
  if(profile==null)profile=new CloudProfiles.Profile{Body=hostName,Name=name??"EVE volume",Height=fallbackHeight,Eligible=false,Reason="eclipse-only unprofiled volume"};
  CloudLayerState layer=moonWanted&&marchAllowed?PrepareLayer(profile):new CloudLayerState{profile=profile};
  bool eclipseApplied=EclipseCloudCorrection(mat,profile.Height);
  bool applicationNeeded=layer.target!=null||eclipseApplied;
  if(!applicationNeeded)return;
  // A layer with zero blend and no eclipse correction would change nothing visible.
  if(layer.blend<=0f&&!eclipseApplied)return;
  // Capture precedes Apply, so saved holds the native values.
  Saved original=Capture(mat,layer);saved.Add(mat,original);Apply(mat);appliedLayerCount++;
  if(diagnosticLogging)layerDiagnostics[name??"EVE volume"]="material="+mat.shader.name+"; eclipse="+eclipseApplied+"; reflected="+(layer.target!=null)+"; march="+marchAllowed+"; altitude="+profile.Height.ToString("F0",CultureInfo.InvariantCulture);
  Color tint=new Color((float)profile.TintR,(float)profile.TintG,(float)profile.TintB,1f);Color colour=MultiplyColor(layer.colour,tint);
  peakCloudLuminance=Math.Max(peakCloudLuminance,BodyCatalog.Luminance(colour)*profile.Intensity*CloudLayerMath.LunarWeight(layer.blend));
 }
 /// <summary>
 /// One state is kept per profile and advanced at most once per frame, so materials sharing a
 /// profile do not double-step the smoothing. The target is resampled only when the lighting
 /// revision changes.
 /// </summary>
 CloudLayerState PrepareLayer(CloudProfiles.Profile profile){
  CloudLayerState layer;
  if(!layerStates.TryGetValue(profile,out layer)){layer=new CloudLayerState();layerStates[profile]=layer;}
  layer.profile=profile;
  if(layer.frame==Time.frameCount)return layer;
  layer.frame=Time.frameCount;
  if(layer.revision!=lighting.Revision){layer.target=lighting.SampleLayer(profile.Height,layer.source);layer.revision=lighting.Revision;}
  AutoLighting.LayerLight target=layer.target;
  if(target==null)return layer;
  bool sourceChanged=target.Source!=layer.source;
  // The step is capped at 0.1 s, so a 0.5 s hitch advances the fades as if 0.1 s had passed.
  float delta=Math.Min(Time.unscaledDeltaTime,.1f);
  float smoothing=(float)GlowPhysics.Alpha(delta,transitionSeconds);
  // When the source changes, the old colour fades out over the source-fade time. Once the fade
  // ends, or if there was no source, the new source is taken on starting from black.
  if(sourceChanged){
   double previousRemaining=layer.sourceRemaining;
   layer.sourceRemaining=CloudLayerMath.Advance(previousRemaining,false,delta,CloudLayerMath.SourceFadeSeconds(transitionSeconds));
   layer.colour*=(float)CloudLayerMath.FadeScale(previousRemaining,layer.sourceRemaining);
   if(layer.source==null||layer.sourceRemaining<=0){
    layer.source=target.Source;
    layer.colour=Color.black;
    layer.sourceRemaining=1;
   }
  } else {
   layer.sourceRemaining=1;
   // Alpha is forced to 1 so only RGB is smoothed toward the target.
   Color desiredColour=target.Source==null?Color.black:target.Colour*gain;desiredColour.a=1f;
   layer.colour=Color.Lerp(layer.colour,desiredColour,smoothing);
  }
  if(layer.source!=null){
   // The layer point sits at profile height straight above the observer, and the light direction
   // is measured from there.
   Vector3d up=(lighting.Observer-lighting.Host.position).normalized;
   Vector3d layerPosition=lighting.Host.position+up*(lighting.Host.Radius+profile.Height);
   layer.direction=(layer.source.position-layerPosition).normalized;
  }
  bool reflectedSourceUseful=target.Source!=null&&profile.Intensity>0&&Math.Max(profile.TintR,Math.Max(profile.TintG,profile.TintB))>0;
  layer.reflectedMode=CloudLayerMath.ReflectedWanted(layer.reflectedMode,reflectedSourceUseful,target.Night);
  // Blend moves toward 1 or 0 according to reflectedMode over transitionSeconds.
  layer.blend=(float)CloudLayerMath.Advance(layer.blend,layer.reflectedMode,delta,transitionSeconds);
  moonName=layer.source==null?"none":layer.source.name;
  return layer;
 }
}
