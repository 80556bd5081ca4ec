/*
 * Builds a planet-pack config template and draws the cloud-layer and eclipse-preset settings UI.
 * Cloud edits are staged in pendingClouds, keyed by body and layer. SaveAllSettings writes those
 * and the staged body profiles, then reloads them. Named eclipse presets are separate .cfg files
 * under GameData/MunGlow/EclipsePresets. The list of presets is cached briefly and rebuilt after
 * each save or delete. The settingsDialog field routes the close and reset confirmations. Two
 * internal static methods read the singleton instance to decide whether a body may occult the sun
 * and what star radius to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

public sealed partial class MunGlow : MonoBehaviour {
    /// <summary>
    /// Returns plain text with one MUN_GLOW_BODY node per catalog body, using the current values
    /// from CreateBodyProfile and the EVE layers from CloudLayersFor. It only builds a string and
    /// saves nothing.
    /// </summary>
    private string PackTemplateText() {
        var sb=new StringBuilder();
        sb.AppendLine("// MunGlow planet-pack template. Current values for every body and EVE cloud layer.");
        sb.AppendLine("// Copy the bodies you need into a .cfg file of your pack, edit, and delete the rest.");
        sb.AppendLine("// Use MUN_GLOW_BODY:NEEDS[MunGlow] if MunGlow is optional for your pack.");
        sb.AppendLine("// Key reference: GameData/MunGlow/Docs/PACK_AUTHORS_EN.md (RU: PACK_AUTHORS_RU.md).");
        sb.AppendLine();
        // Skips stars, excluded entries and entries with no CelestialBody. An empty catalog gives
        // only the four header comment lines and a blank line.
        var bodies=lighting.Catalog.Bodies.FindAll(e=>e.Body!=null&&!e.Star&&!e.Excluded);
        // Ordinal sort keeps the output order stable regardless of locale; uppercase sorts before
        // lowercase, so "Laythe" comes before "duna" because 'L' is 76 and 'd' is 100.
        bodies.Sort((a,b)=>StringComparer.Ordinal.Compare(a.Body.name,b.Body.name));
        foreach(var entry in bodies){
            string body=entry.Body.name;
            var n=CreateBodyProfile(entry);
            sb.AppendLine("MUN_GLOW_BODY");
            sb.AppendLine("{");
            sb.AppendLine("    name = "+body);
            // profileVersion and profilePriority are written as the fixed values 1 and 0 here, not
            // copied from the generated node.
            sb.AppendLine("    profileVersion = 1");
            sb.AppendLine("    profilePriority = 0");
            // Leaves out name (already written above), reflectedCloudLight and every key beginning
            // with "profile", so the fixed profile lines above are not duplicated.
            foreach(ConfigNode.Value v in n.values)if(v.name!="name"&&v.name!="reflectedCloudLight"&&!v.name.StartsWith("profile",StringComparison.Ordinal))sb.AppendLine("    "+v.name+" = "+v.value);
            // The atmosphere block is written only as commented-out text, so pasting the template
            // unchanged adds no ATMOSPHERE node.
            if(entry.HasAtmosphere){
                sb.AppendLine("    // Optional twilight colours for eclipses (vertical RGB optical depths):");
                sb.AppendLine("    // ATMOSPHERE");
                sb.AppendLine("    // {");
                sb.AppendLine("    //     rayleigh = 0.0464,0.108,0.2648");
                sb.AppendLine("    //     mie = 0.0048,0.0048,0.0048");
                sb.AppendLine("    //     opticalScale = 0.27");
                sb.AppendLine("    // }");
            }
            foreach(var layer in CloudLayersFor(body)){
                sb.AppendLine("    CLOUD_LAYER");
                sb.AppendLine("    {");
                // Layers that fail the base check keep their entry but get the reason as a
                // trailing comment on the name line.
                sb.AppendLine("        name = "+layer.Name+(layer.BaseEligible?"":"    // not lit by MunGlow: "+layer.BaseReason));
                sb.AppendLine("        enabled = "+layer.Enabled);
                // The "0" format rounds to a whole number with a dot-free invariant form, e.g.
                // 5000.6 becomes "5001".
                sb.AppendLine("        referenceAltitude = "+layer.Height.ToString("0",CultureInfo.InvariantCulture));
                // "0.###" keeps at most three decimals and drops trailing zeros: 1.25 stays "1.25"
                // and 0.33333 becomes "0.333".
                sb.AppendLine("        reflectedIntensity = "+layer.Intensity.ToString("0.###",CultureInfo.InvariantCulture));
                sb.AppendLine("        reflectedTint = "+layer.TintR.ToString("0.###",CultureInfo.InvariantCulture)+","+layer.TintG.ToString("0.###",CultureInfo.InvariantCulture)+","+layer.TintB.ToString("0.###",CultureInfo.InvariantCulture));
                sb.AppendLine("        reflectedShadows = "+layer.Shadows);
                // A negative Diffuse or EdgeStrength, or LightMarchSteps of zero or less, counts
                // as unset, and the key is left out.
                if(layer.Diffuse>=0)sb.AppendLine("        reflectedDiffuse = "+layer.Diffuse.ToString("0.###",CultureInfo.InvariantCulture));
                if(layer.EdgeStrength>=0)sb.AppendLine("        reflectedEdgeStrength = "+layer.EdgeStrength.ToString("0.###",CultureInfo.InvariantCulture));
                if(layer.LightMarchSteps>0)sb.AppendLine("        reflectedLightMarchSteps = "+layer.LightMarchSteps);
                sb.AppendLine("    }");
            }
            sb.AppendLine("}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shows body and layer pickers, then edits the chosen layer object in place. If any of these
    /// controls changed, the layer is serialized into pendingClouds for SaveAllSettings.
    /// </summary>
    private void DrawCloudSettings() {
        var names=CloudBodyNames();
        // With no EVE layers on any body, only a label is drawn and both selections stay as they
        // were.
        if(names.Count==0){GUILayout.Label(L("No EVE cloud layers found","Слои EVE не найдены"),settingsLabel);return;}
        int bodyIndex=names.IndexOf(selectedCloudBody);
        // If the remembered body is no longer listed, it falls back to the host body. When there
        // is no host, or the host has no layers, IndexOf gives -1 and Math.Max clamps the index to
        // 0.
        if(bodyIndex<0)bodyIndex=Math.Max(0,names.IndexOf(lighting.Host==null?"":lighting.Host.name));
        int newBodyIndex=SettingsPicker(L("Body","Тело"),names,bodyIndex,ref cloudBodyPicker);
        string selectedBody=names[newBodyIndex];
        // Changing body clears the layer name, so a layer from the previous body is not looked up;
        // layerIndex then falls to 0.
        if(selectedBody!=selectedCloudBody){
            selectedCloudBody=selectedBody;
            selectedCloudLayer="";
        }
        var layers=CloudLayersFor(selectedBody);
        if(layers.Count==0)return;
        var layerNames=layers.ConvertAll(p=>p.Name);
        int layerIndex=Math.Max(0,layerNames.IndexOf(selectedCloudLayer));
        int newLayerIndex=SettingsPicker(L("Layer","Слой"),layerNames,layerIndex,ref cloudLayerPicker);
        var profile=layers[newLayerIndex];
        selectedCloudLayer=profile.Name;
        // GUI.changed is saved and cleared so that only this method's controls decide whether a
        // draft is written. The old value is OR-ed back at the end so outer code still sees
        // earlier changes.
        bool old=GUI.changed;
        GUI.changed=false;
        bool controlsEnabled=GUI.enabled;
        // Layers that fail the base check are still drawn with all their controls, but greyed out.
        GUI.enabled=controlsEnabled&&profile.BaseEligible;
        profile.Enabled=GUILayout.Toggle(profile.Enabled,L("Layer lighting","Подсветка слоя"));
        // Eligible needs both the base check and the user toggle.
        profile.Eligible=profile.BaseEligible&&profile.Enabled;
        // Reason is rewritten only for base-eligible layers, so an ineligible layer keeps the
        // explanation shown by the label below.
        if(profile.BaseEligible)profile.Reason=profile.Enabled?"eligible":"user excluded";
        profile.Intensity=SettingsSlider(L("Brightness","Яркость"),(float)profile.Intensity,0,3,"F2");
        SettingsSection(L("Light colour","Цвет света"));
        SettingsSwatch(new Color((float)profile.TintR,(float)profile.TintG,(float)profile.TintB));
        profile.TintR=SettingsSlider("R",(float)profile.TintR,0,1,"F2");
        profile.TintG=SettingsSlider("G",(float)profile.TintG,0,1,"F2");
        profile.TintB=SettingsSlider("B",(float)profile.TintB,0,1,"F2");
        GUI.enabled=controlsEnabled;
        if(GUI.changed){
            // The key is body and layer name joined by a newline. DrawSettingsConfirmation builds
            // the same key to drop the draft after a reset.
            pendingClouds[profile.Body+"\n"+profile.Name]=CreateCloudProfile(profile);
            settingsMessage="";
        }
        GUI.changed|=old;
        if(!profile.BaseEligible)GUILayout.Label(profile.Reason,settingsLabel);
        // Value 3 opens the confirmation in cloud-reset mode; DrawSettingsConfirmation treats
        // every dialog value other than 1 and 2 as a cloud reset.
        if(GUILayout.Button(L("Reset layer profile","Сбросить профиль слоя")))settingsDialog=3;
    }

    /// <summary>
    /// Writes every staged body and cloud profile, then the main settings, and reloads only after
    /// all of them succeed. Any exception skips the reload and the clearing, so the drafts and
    /// settingsDirty survive and the user can press Save again.
    /// </summary>
    private void SaveAllSettings() {
        try {
            foreach(var item in pendingBodies.Values)BodyProfileStore.Save(item);
            foreach(var node in pendingClouds.Values)CloudLayerProfileStore.Save(node);
            // SaveSettings reports failure by returning false; throwing here sends it to the same
            // catch as the other write errors.
            if(!SaveSettings())throw new InvalidOperationException("Settings save failed");
            // The counts must be checked before the Clear below, and each kind reloads only when
            // it had drafts.
            if(pendingBodies.Count>0){lighting.ReloadCatalog();ReloadBodyUiOverrides();}
            if(pendingClouds.Count>0)ReloadCloudLayerProfiles();
            pendingBodies.Clear();pendingClouds.Clear();settingsDirty=false;settingsMessage=L("Saved","Сохранено");
        } catch(Exception error){settingsMessage=L("Save failed","Не удалось сохранить");Debug.LogError("[MunGlow.Settings] "+error);}
    }

    private string EclipsePresetsRoot { get { return Path.Combine(KSPUtil.ApplicationRootPath,"GameData/MunGlow/EclipsePresets"); } }

    /// <summary>
    /// A null cache makes the next GetEclipsePresetItems call rescan the folders.
    /// </summary>
    private void InvalidateEclipsePresetCache() { eclipsePresetCache=null; }

    private List<EclipsePresetItem> GetEclipsePresetItems() {
        // The cache is reused only while it is under 2 seconds old in unscaled time, which ignores
        // time scale, and only while the UI language is unchanged. Display names carry a localized
        // prefix.
        if(eclipsePresetCache!=null&&Time.unscaledTime<eclipsePresetCacheUntil&&eclipsePresetCacheRussian==russianUi)return eclipsePresetCache;
        eclipsePresetCache=ReadEclipsePresetItems();
        eclipsePresetCacheUntil=Time.unscaledTime+2;
        eclipsePresetCacheRussian=russianUi;
        return eclipsePresetCache;
    }

    /// <summary>
    /// Lists factory presets first and user presets second, each sorted case-insensitively by path,
    /// creating both folders if they are missing. If an error occurs, it logs a warning and returns
    /// the items already added; for example, the factory entries are kept when listing the user
    /// folder fails.
    /// </summary>
    private List<EclipsePresetItem> ReadEclipsePresetItems() {
        var items=new List<EclipsePresetItem>();
        string factoryDir=Path.Combine(EclipsePresetsRoot,"Factory");
        string userDir=Path.Combine(EclipsePresetsRoot,"User");
        try{
            Directory.CreateDirectory(factoryDir);Directory.CreateDirectory(userDir);
            string[] factory=Directory.GetFiles(factoryDir,"*.cfg");
            Array.Sort(factory,StringComparer.OrdinalIgnoreCase);
            foreach(string file in factory)items.Add(new EclipsePresetItem{DisplayName=L("Built-in: ","Встроенный: ")+Path.GetFileNameWithoutExtension(file),Path=file,IsUser=false});
            string[] user=Directory.GetFiles(userDir,"*.cfg");
            Array.Sort(user,StringComparer.OrdinalIgnoreCase);
            foreach(string file in user)items.Add(new EclipsePresetItem{DisplayName=L("My preset: ","Мой пресет: ")+Path.GetFileNameWithoutExtension(file),Path=file,IsUser=true});
        }catch(Exception error){Debug.LogWarning("[MunGlow.EclipsePreset] list failed: "+error.Message);}
        return items;
    }

    /// <summary>
    /// Draws the preset picker with Load and Delete buttons, then a name field and a Save preset
    /// button that works independently of the main settings Save.
    /// </summary>
    private void DrawEclipsePresetControls() {
        SettingsSection(L("Save / load named presets","Именованные пресеты — загрузка и сохранение"));
        var items=GetEclipsePresetItems();
        if(items.Count>0){
            var names=items.ConvertAll(item=>item.DisplayName);
            // The selection is matched by path, ignoring case. If the stored path is gone, for
            // example after a delete, the first item is selected.
            int selected=items.FindIndex(item=>string.Equals(item.Path,selectedEclipsePresetPath,StringComparison.OrdinalIgnoreCase));
            if(selected<0)selected=0;
            selected=SettingsPicker(L("Preset","Пресет"),names,selected,ref eclipsePresetPicker);
            // Storing the path rather than the index keeps the selection correct when the cached
            // list is rebuilt or reordered.
            if(selected>=0&&selected<items.Count)selectedEclipsePresetPath=items[selected].Path;
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(L("Load selected","Загрузить выбранный"),GUILayout.Height(27)))LoadEclipsePreset(items[selected]);
            bool userPreset=items[selected].IsUser;
            // Delete is greyed out for factory presets; DeleteEclipsePreset also rejects them.
            bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&userPreset;
            if(GUILayout.Button(L("Delete","Удалить"),GUILayout.Width(90),GUILayout.Height(27)))DeleteEclipsePreset(items[selected]);
            GUI.enabled=oldEnabled;
            GUILayout.EndHorizontal();
        } else GUILayout.Label(L("No presets found yet.","Пресеты пока не найдены."),settingsLabel);
        GUILayout.BeginHorizontal();
        GUILayout.Label(L("Name","Имя"),settingsLabel,GUILayout.Width(45));
        eclipsePresetName=GUILayout.TextField(eclipsePresetName,GUILayout.ExpandWidth(true));
        if(GUILayout.Button(L("Save preset","Сохранить пресет"),GUILayout.Width(115),GUILayout.Height(27)))SaveEclipsePreset();
        GUILayout.EndHorizontal();
        GUILayout.Label(L("Saving a preset is separate from the main Save button; presets live in GameData/MunGlow/EclipsePresets/User.","Сохранение пресета отдельно от общей кнопки «Сохранить»; файлы лежат в GameData/MunGlow/EclipsePresets/User."),settingsLabel);
    }

    /// <summary>
    /// Turns the typed text into a file base name. For example, "  Total/Eclipse " is trimmed to
    /// "Total/Eclipse" and becomes "Total_Eclipse". Null, empty, whitespace-only, "." and ".." all
    /// give "My Eclipse".
    /// </summary>
    private string SafeEclipsePresetName(string name) {
        string result=string.IsNullOrEmpty(name)?"My Eclipse":name.Trim();
        foreach(char bad in Path.GetInvalidFileNameChars())result=result.Replace(bad,'_');
        // Slashes are replaced explicitly because the set from GetInvalidFileNameChars depends on
        // the platform.
        result=result.Replace('/','_').Replace('\\','_');
        // The name is cut to 48 characters and trimmed again, so a space at the cut point is not
        // left at the end.
        if(result.Length>48)result=result.Substring(0,48).Trim();
        if(string.IsNullOrEmpty(result)||result=="."||result=="..")result="My Eclipse";
        return result;
    }

    /// <summary>
    /// Writes the current eclipse and cloud-light settings as one MUN_GLOW_ECLIPSE_PRESET node in
    /// User/&lt;name&gt;.cfg. The keys must match those LoadEclipsePreset reads. Some keys differ
    /// from the property names, e.g. coronaStructure holds EclipseCoronaRays.
    /// </summary>
    private void SaveEclipsePreset() {
        try{
            string name=SafeEclipsePresetName(eclipsePresetName);
            string dir=Path.Combine(EclipsePresetsRoot,"User");
            Directory.CreateDirectory(dir);
            string file=Path.Combine(dir,name+".cfg");
            var root=new ConfigNode();
            var node=root.AddNode("MUN_GLOW_ECLIPSE_PRESET");
            node.AddValue("schemaVersion",1);
            node.AddValue("enabled",cinematicEffects.EclipseEnabled);
            AddEclipsePresetFloat(node,"strength",cinematicEffects.EclipseStrength);
            AddEclipsePresetFloat(node,"coronaStrength",cinematicEffects.EclipseCoronaStrength);
            AddEclipsePresetFloat(node,"coronaStructure",cinematicEffects.EclipseCoronaRays);
            AddEclipsePresetFloat(node,"coronaMotion",cinematicEffects.EclipseCoronaMotion);
            AddEclipsePresetFloat(node,"motionSpeed",cinematicEffects.EclipseMotionSpeed);
            AddEclipsePresetFloat(node,"ringMotion",cinematicEffects.EclipseRingMotion);
            AddEclipsePresetFloat(node,"ringBloom",cinematicEffects.EclipseRingBloom);
            AddEclipsePresetFloat(node,"ringWidth",cinematicEffects.EclipseRingWidth);
            AddEclipsePresetFloat(node,"chromoIntensity",cinematicEffects.EclipseChromoIntensity);
            AddEclipsePresetFloat(node,"chromoWidth",cinematicEffects.EclipseChromoWidth);
            AddEclipsePresetFloat(node,"haloIntensity",cinematicEffects.EclipseHaloIntensity);
            AddEclipsePresetFloat(node,"haloWidth",cinematicEffects.EclipseHaloWidth);
            AddEclipsePresetFloat(node,"beadIntensity",cinematicEffects.EclipseBeadIntensity);
            AddEclipsePresetFloat(node,"beadSize",cinematicEffects.EclipseBeadSize);
            AddEclipsePresetFloat(node,"annularHalo",cinematicEffects.EclipseAnnularHalo);
            AddEclipsePresetFloat(node,"amberTransition",cinematicEffects.EclipseAmberTransition);
            AddEclipsePresetFloat(node,"diamondRing",cinematicEffects.EclipseDiamondRing);
            AddEclipsePresetFloat(node,"ceiling",cinematicEffects.EclipseCeiling);
            AddEclipsePresetFloat(node,"skyDim",cinematicEffects.EclipseSkyDim);
            AddEclipsePresetFloat(node,"surfaceDesaturation",cinematicEffects.EclipseSurfaceDesaturation);
            AddEclipsePresetFloat(node,"skyFill",cinematicEffects.EclipseSkyFill);
            // A colour is stored as three separate channel keys; alpha is not saved.
            AddEclipsePresetFloat(node,"skyRed",cinematicEffects.EclipseSkyColour.r);
            AddEclipsePresetFloat(node,"skyGreen",cinematicEffects.EclipseSkyColour.g);
            AddEclipsePresetFloat(node,"skyBlue",cinematicEffects.EclipseSkyColour.b);
            AddEclipsePresetFloat(node,"horizonGlow",cinematicEffects.EclipseHorizonGlow);
            AddEclipsePresetFloat(node,"horizonRed",cinematicEffects.EclipseHorizonColour.r);
            AddEclipsePresetFloat(node,"horizonGreen",cinematicEffects.EclipseHorizonColour.g);
            AddEclipsePresetFloat(node,"horizonBlue",cinematicEffects.EclipseHorizonColour.b);
            AddEclipsePresetFloat(node,"cloudGlow",cinematicEffects.EclipseCloudGlow);
            AddEclipsePresetFloat(node,"cloudBounce",cinematicEffects.EclipseCloudBounce);
            AddEclipsePresetFloat(node,"cloudWarmth",cinematicEffects.EclipseCloudWarmth);
            AddEclipsePresetFloat(node,"cloudDetailLight",cinematicEffects.CloudDetailLight);
            AddEclipsePresetFloat(node,"cloudShaftLight",cinematicEffects.CloudShaftLight);
            AddEclipsePresetFloat(node,"cloudSourceGlow",cinematicEffects.CloudSourceGlow);
            // nativeCloudRays comes from a field on this class, not from cinematicEffects.
            node.AddValue("nativeCloudRays",solarEclipseNativeCloudRays);
            node.AddValue("nativePartialCloudLighting",cinematicEffects.NativePartialCloudLighting);
            // ConfigNode.Save returns a bool; turning false into an exception gives the same
            // failure message and log as other errors.
            if(!root.Save(file))throw new IOException("Could not save eclipse preset: "+file);
            // The cache is invalidated so the new file appears in the picker at once. The new file
            // is then selected, and the sanitized name is written back into the text field.
            InvalidateEclipsePresetCache();
            selectedEclipsePresetPath=file;eclipsePresetName=name;
            settingsMessage=L("Preset saved: ","Пресет сохранён: ")+name;
            Debug.Log("[MunGlow.EclipsePreset] saved "+file);
        }catch(Exception error){settingsMessage=L("Preset save failed","Не удалось сохранить пресет");Debug.LogError("[MunGlow.EclipsePreset] "+error);}
    }

    /// <summary>
    /// The "R" format round-trips the float, so loading gives the same value. The invariant culture
    /// keeps a dot as the decimal separator.
    /// </summary>
    private static void AddEclipsePresetFloat(ConfigNode n,string key,float value) {
        n.AddValue(key,value.ToString("R",CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Applies a preset file to the live settings. It accepts a file whose root contains the node
    /// and also a root that is itself the node. Each read passes the current value and a per-key
    /// lower and upper bound. The result is left unsaved until the main Save.
    /// </summary>
    private void LoadEclipsePreset(EclipsePresetItem item) {
        if(item==null)return;
        try{
            ConfigNode root=ConfigNode.Load(item.Path);
            if(root==null)throw new IOException("Could not read preset "+item.Path);
            ConfigNode n=root.GetNode("MUN_GLOW_ECLIPSE_PRESET");
            // This covers a loaded root node that is itself named MUN_GLOW_ECLIPSE_PRESET rather
            // than containing one.
            if(n==null&&root.name=="MUN_GLOW_ECLIPSE_PRESET")n=root;
            if(n==null)throw new InvalidDataException("Missing MUN_GLOW_ECLIPSE_PRESET node");
            cinematicEffects.EclipseEnabled=BodyCatalog.Bool(n,"enabled",cinematicEffects.EclipseEnabled);
            cinematicEffects.EclipseStrength=Read(n,"strength",cinematicEffects.EclipseStrength,0,1);
            cinematicEffects.EclipseCoronaStrength=Read(n,"coronaStrength",cinematicEffects.EclipseCoronaStrength,0,8);
            cinematicEffects.EclipseCoronaRays=Read(n,"coronaStructure",cinematicEffects.EclipseCoronaRays,0,1);
            cinematicEffects.EclipseCoronaMotion=Read(n,"coronaMotion",cinematicEffects.EclipseCoronaMotion,0,1);
            cinematicEffects.EclipseMotionSpeed=Read(n,"motionSpeed",cinematicEffects.EclipseMotionSpeed,0,3);
            cinematicEffects.EclipseRingMotion=Read(n,"ringMotion",cinematicEffects.EclipseRingMotion,0,1);
            cinematicEffects.EclipseRingBloom=Read(n,"ringBloom",cinematicEffects.EclipseRingBloom,0,6);
            cinematicEffects.EclipseRingWidth=Read(n,"ringWidth",cinematicEffects.EclipseRingWidth,.01f,.4f);
            cinematicEffects.EclipseChromoIntensity=Read(n,"chromoIntensity",cinematicEffects.EclipseChromoIntensity,0,6);
            cinematicEffects.EclipseChromoWidth=Read(n,"chromoWidth",cinematicEffects.EclipseChromoWidth,.002f,.08f);
            cinematicEffects.EclipseHaloIntensity=Read(n,"haloIntensity",cinematicEffects.EclipseHaloIntensity,0,5);
            cinematicEffects.EclipseHaloWidth=Read(n,"haloWidth",cinematicEffects.EclipseHaloWidth,.1f,3);
            cinematicEffects.EclipseBeadIntensity=Read(n,"beadIntensity",cinematicEffects.EclipseBeadIntensity,0,6);
            cinematicEffects.EclipseBeadSize=Read(n,"beadSize",cinematicEffects.EclipseBeadSize,.02f,.6f);
            cinematicEffects.EclipseAnnularHalo=Read(n,"annularHalo",cinematicEffects.EclipseAnnularHalo,0,1);
            cinematicEffects.EclipseAmberTransition=Read(n,"amberTransition",cinematicEffects.EclipseAmberTransition,0,1);
            cinematicEffects.EclipseDiamondRing=Read(n,"diamondRing",cinematicEffects.EclipseDiamondRing,0,2);
            cinematicEffects.EclipseCeiling=Read(n,"ceiling",cinematicEffects.EclipseCeiling,0,3);
            cinematicEffects.EclipseSkyDim=Read(n,"skyDim",cinematicEffects.EclipseSkyDim,0,1);
            cinematicEffects.EclipseSurfaceDesaturation=Read(n,"surfaceDesaturation",cinematicEffects.EclipseSurfaceDesaturation,0,1);
            cinematicEffects.EclipseSkyFill=Read(n,"skyFill",cinematicEffects.EclipseSkyFill,0,1);
            // Each colour is rebuilt from three channel reads with alpha fixed at 1, since presets
            // store no alpha.
            cinematicEffects.EclipseSkyColour=new Color(Read(n,"skyRed",cinematicEffects.EclipseSkyColour.r,0,1),Read(n,"skyGreen",cinematicEffects.EclipseSkyColour.g,0,1),Read(n,"skyBlue",cinematicEffects.EclipseSkyColour.b,0,1),1);
            cinematicEffects.EclipseHorizonGlow=Read(n,"horizonGlow",cinematicEffects.EclipseHorizonGlow,0,1);
            cinematicEffects.EclipseHorizonColour=new Color(Read(n,"horizonRed",cinematicEffects.EclipseHorizonColour.r,0,1),Read(n,"horizonGreen",cinematicEffects.EclipseHorizonColour.g,0,1),Read(n,"horizonBlue",cinematicEffects.EclipseHorizonColour.b,0,1),1);
            cinematicEffects.EclipseCloudGlow=Read(n,"cloudGlow",cinematicEffects.EclipseCloudGlow,0,1);
            cinematicEffects.EclipseCloudBounce=Read(n,"cloudBounce",cinematicEffects.EclipseCloudBounce,0,1);
            cinematicEffects.EclipseCloudWarmth=Read(n,"cloudWarmth",cinematicEffects.EclipseCloudWarmth,0,1);
            cinematicEffects.CloudDetailLight=Read(n,"cloudDetailLight",cinematicEffects.CloudDetailLight,0,1);
            cinematicEffects.CloudShaftLight=Read(n,"cloudShaftLight",cinematicEffects.CloudShaftLight,0,1);
            cinematicEffects.CloudSourceGlow=Read(n,"cloudSourceGlow",cinematicEffects.CloudSourceGlow,0,1);
            solarEclipseNativeCloudRays=BodyCatalog.Bool(n,"nativeCloudRays",solarEclipseNativeCloudRays);
            cinematicEffects.NativePartialCloudLighting=BodyCatalog.Bool(n,"nativePartialCloudLighting",cinematicEffects.NativePartialCloudLighting);
            selectedEclipsePresetPath=item.Path;
            // Marking the settings dirty makes closing the panel ask about unsaved changes,
            // because the loaded values have not yet been written by SaveAllSettings.
            settingsDirty=true;
            settingsMessage=L("Preset loaded. Press Save to keep it as active settings.","Пресет загружен. Нажми «Сохранить», чтобы сделать его активными настройками.");
            Restore();
            Debug.Log("[MunGlow.EclipsePreset] loaded "+item.Path);
        }catch(Exception error){settingsMessage=L("Preset load failed","Не удалось загрузить пресет");Debug.LogError("[MunGlow.EclipsePreset] "+error);}
    }

    /// <summary>
    /// Deletes a user preset file. Null and factory items return at once, so factory files are
    /// never removed here.
    /// </summary>
    private void DeleteEclipsePreset(EclipsePresetItem item) {
        if(item==null||!item.IsUser)return;
        try{
            File.Delete(item.Path);
            InvalidateEclipsePresetCache();
            // Clearing a selection that pointed at the deleted file makes the picker fall back to
            // the first remaining item.
            if(string.Equals(selectedEclipsePresetPath,item.Path,StringComparison.OrdinalIgnoreCase))selectedEclipsePresetPath="";
            settingsMessage=L("Preset deleted","Пресет удалён");
        }catch(Exception error){settingsMessage=L("Preset delete failed","Не удалось удалить пресет");Debug.LogError("[MunGlow.EclipsePreset] "+error);}
    }

    /// <summary>
    /// If there are unsaved changes, it opens dialog 1 instead of closing. Otherwise it turns off
    /// the eclipse preview, hides the panel, syncs the toolbar and releases the input lock, the
    /// same steps as the dialog's Close button.
    /// </summary>
    private void RequestSettingsClose() {
        if(HasSettingsChanges){
            settingsDialog=1;
        }else{
            cinematicEffects.EclipsePreviewEnabled=false;
            panel=false;
            SyncToolbarState();
            SetSettingsInputLock(false);
        }
    }

    /// <summary>
    /// Draws the modal for settingsDialog: 1 means unsaved changes on close, 2 means a body profile
    /// reset, and any other nonzero value means a cloud layer reset. Back returns to 0 without
    /// acting.
    /// </summary>
    private void DrawSettingsConfirmation() {
        GUILayout.Space(15);
        GUILayout.Label(settingsDialog==1?L("Unsaved changes","Изменения не сохранены"):L("Restore the original profile?","Восстановить исходный профиль?"),settingsHeading);
        GUILayout.Space(15);
        if(settingsDialog==1){
            if(GUILayout.Button(L("Save and close","Сохранить и закрыть"))){
                SaveAllSettings();
                // The panel closes only if the save cleared every change. A failed save leaves
                // HasSettingsChanges true, and the dialog stays open with the failure message.
                // With the dialog reset to 0, RequestSettingsClose takes its no-changes branch.
                if(!HasSettingsChanges){settingsDialog=0;RequestSettingsClose();}
            }
            if(GUILayout.Button(L("Close","Закрыть"))){
                settingsDialog=0;
                cinematicEffects.EclipsePreviewEnabled=false;
                panel=false;
                SyncToolbarState();
                SetSettingsInputLock(false);
            }
        }else if(GUILayout.Button(L("Restore","Восстановить"))){
            bool restored;
            // A staged draft is dropped only when deleting the saved profile succeeded; otherwise
            // the draft stays pending.
            if(settingsDialog==2){
                restored=DeleteSelectedBodyProfile(selectedSurfaceBody);
                if(restored){pendingBodies.Remove(selectedSurfaceBody);ReloadSelectedBodyDefaults(selectedSurfaceBody);}
            }else{
                restored=DeleteSelectedCloudProfile(selectedCloudBody,selectedCloudLayer);
                if(restored)pendingClouds.Remove(selectedCloudBody+"\n"+selectedCloudLayer);
            }
            // Drafts are reapplied whether or not the reset succeeded.
            ReapplySettingsDrafts();
            settingsDialog=0;
            settingsMessage=restored?L("Profile restored","Профиль восстановлен"):L("Reset failed","Не удалось сбросить");
        }
        if(GUILayout.Button(L("Back","Назад")))settingsDialog=0;
    }

    /// <summary>
    /// Returns true only when the instance exists and is on and not broken, eclipses are enabled
    /// with strength above zero, and the body has a catalog entry that is neither a star nor
    /// excluded, and the body itself is not a star. Every failed check returns false.
    /// </summary>
    internal static bool SunflareOccultorAllowed(CelestialBody body) {
        var current=instance;
        if(body==null||current==null||!current.on||current.broken||current.solverBroken)return false;
        if(!current.cinematicEffects.EclipseEnabled||current.cinematicEffects.EclipseStrength<=0)return false;
        var entry=current.lighting.Catalog.Get(body);
        if(entry==null||entry.Star||entry.Excluded)return false;
        return !body.isStar;
    }

    /// <summary>
    /// Returns source.Radius unchanged unless the game is in the flight scene with map view closed,
    /// eclipses are enabled with strength above zero, the preview is off and a host body is known.
    /// In that case it passes the source's and host's names and radii, with the distance, to
    /// SolarEclipseMath.
    /// </summary>
    internal static double SunflareEffectiveStarRadius(CelestialBody source,double distance) {
        var current=instance;
        if(current==null||!current.on||current.broken||current.solverBroken||
            !HighLogic.LoadedSceneIsFlight||MapView.MapIsEnabled||!current.cinematicEffects.EclipseEnabled||
            current.cinematicEffects.EclipseStrength<=0||current.cinematicEffects.EclipsePreviewEnabled||
            current.lighting.Host==null)return source.Radius;
        var host=current.lighting.Host;
        return SolarEclipseMath.EffectiveStarRadius(source.name,source.Radius,host.name,host.Radius,distance);
    }
}
