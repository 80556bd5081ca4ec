/*
 * Runs the component's one-time startup. It picks one MUN_GLOW settings node from the game
 * database and copies its values into the meteor, star, receiver, ocean, post-processing, exposure
 * and cinematic-effect helpers. It then runs a chain of exact-match preset migrations over the
 * eclipse values. Next it reads halo defaults, sets up the toolbar, the scene-change handler and
 * the lighting catalog, and finds the cloud and sky renderer types by reflection. When those types
 * exist, their render methods are patched through Harmony, and every patch is undone under the
 * shared patch id if any step throws. Camera callbacks and the optional exposure patch are added
 * last, and any exception that escapes goes to Fail.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed partial class MunGlow : MonoBehaviour
{
    /// <summary>
    /// Unity calls Start once for this component. The whole body sits in one try, so an unexpected
    /// exception anywhere stops the rest of setup and is handed to Fail.
    /// </summary>
    private void Start()
    {
        instance = this;
        // This is set here as well as inside the settings branch, so ocean glints have their
        // shadow source even when no MUN_GLOW node exists.
        oceanGlints.ShadowProvider = cinematicEffects;
        cinematicEffects.BodyHaloWidth = BodyHaloWidth;
        // Routes warnings from profile parsing into the Unity log, with a prefix that marks their
        // source.
        ProfileConfig.Warning = message => Debug.LogWarning("[MunGlow.Visuals] " + message);
        try
        {
            // This returns every MUN_GLOW node loaded from GameData, so copies of the settings
            // file found in several folders all appear here.
            var userSettings=GameDatabase.Instance.GetConfigNodes("MUN_GLOW");
            if(userSettings.Length > 0)
            {
                // The last node is the default choice. The loop then replaces it with each node
                // whose schemaVersion is exactly "0.6", so the last such node wins. A single
                // older-schema node is still used as is.
                ConfigNode user=userSettings[userSettings.Length-1];
                // GameData may contain duplicate installed/nested copies. Pick a current
                // schema file deliberately; single legacy files remain readable.
                foreach(ConfigNode candidate in userSettings)
                    if(candidate.GetValue("schemaVersion")=="0.6") user=candidate;
                // The warning is logged whenever more than one node exists, even if they are
                // identical.
                if(userSettings.Length>1)
                    Debug.LogWarning("[MunGlow] Multiple MUN_GLOW settings nodes; using schema 0.6 when present. Remove old kit copies from GameData.");
                // The chosen node is kept so it can be passed to lighting.Configure further down.
                userConfig=user;
                on = BodyCatalog.Bool(user, "enabled", true);
                // The match ignores case, so "ru" and "Ru" also select Russian. A missing key
                // gives null, which never equals "RU", so the interface stays in English.
                russianUi = string.Equals(user.GetValue("uiLanguage"), "RU", StringComparison.OrdinalIgnoreCase);
                // In each Read and Number call, the last two arguments are that key's lower and
                // upper bounds. Where the field itself is the fallback, the value already in the
                // field is what gets passed when the key is absent.
                meteors.Brightness=Read(user,"meteorBrightness",meteors.Brightness,.05f,50f);
                meteors.Natural=BodyCatalog.Bool(user,"meteorsNatural",true); meteors.CloudGlow=BodyCatalog.Bool(user,"meteorCloudGlow",false);
                stars.Enabled=BodyCatalog.Bool(user,"brightStars",true);stars.ReplaceSky=BodyCatalog.Bool(user,"munglowSky",false);stars.Strength=Read(user,"starTwinkleStrength",stars.Strength,0f,3f);
                stars.Extinction=Read(user,"starExtinction",stars.Extinction,0f,1f);stars.Glow=Read(user,"starGlow",stars.Glow,0f,4f);stars.Airglow=Read(user,"skyAirglow",stars.Airglow,0f,3f);
                stars.SkyBrightness=Read(user,"skyBrightness",stars.SkyBrightness,0f,3f);stars.SkyColour=Read(user,"skyColour",stars.SkyColour,0f,1f);stars.MatchSkybox=BodyCatalog.Bool(user,"skyMatchSkybox",true);
                diagnosticLogging = BodyCatalog.Bool(user, "diagnosticLogging", false);
                writeDiagnosticSnapshot = BodyCatalog.Bool(user, "writeDiagnosticSnapshot", false);
                extendedCloudSource = BodyCatalog.Bool(user, "extendedCloudSource", true);
                // BodyCatalog.Number works in double, so its results are cast down to the float
                // fields.
                extendedCloudStrength = (float)BodyCatalog.Number(user, "extendedCloudStrength", 1d, 0d, 1d);
                transitionSeconds = (float)BodyCatalog.Number(user, "transitionSeconds", transitionSeconds, .1d, 5d);
                cloudStartupDelay = (float)BodyCatalog.Number(user, "cloudStartupDelay", 3d, 0d, 15d);
                // The newer exposure key wins whenever it is non-empty. The legacy intensity key
                // is read only when the newer one is empty.
                if(!string.IsNullOrEmpty(user.GetValue("secondaryVisualExposure"))) gain=Read(user,"secondaryVisualExposure",gain,.25f,512f);
                else if(!string.IsNullOrEmpty(user.GetValue("fullMoonIntensity")))
                {float legacyIntensity=Read(user,"fullMoonIntensity",.012f,.0001f,.5f);gain=Mathf.Clamp(legacyIntensity/3.3333334e-05f,.25f,512f);}
                diffuseCloudLight=Read(user,"diffuseCloudLight",diffuseCloudLight,0f,1f);
                nightSkylight=Read(user,"nightSkylight",nightSkylight,0f,1f);
                cloudPeakBrightness=Read(user,"cloudPeakBrightness",cloudPeakBrightness,.001f,.5f);
                silverLiningStrength=Read(user,"silverLiningStrength",silverLiningStrength,0f,1f);
                lunarInterLayerShadows=BodyCatalog.Bool(user,"lunarInterLayerShadows",false);
                // The number read for the source count is cast to int, which truncates. A value of
                // 3.9 becomes 3.
                receiverLights.Enabled=BodyCatalog.Bool(user,"receiverLighting",true);receiverLights.MaximumSources=(int)BodyCatalog.Number(user,"maxReceiverSources",3,1,4);
                receiverLights.Exposure=Read(user,"receiverExposure",160f,1f,512f);receiverLights.Ceiling=Read(user,"receiverPeakBrightness",.08f,.001f,.5f);
                receiverLights.Shadows=BodyCatalog.Bool(user,"receiverShadows",false);receiverLights.DiscShadows=BodyCatalog.Bool(user,"receiverDiscShadows",false);
                receiverLights.FiniteDiscSpecular=BodyCatalog.Bool(user,"receiverFiniteDiscSpecular",true);
                cinematicEffects.HaloEnabled=BodyCatalog.Bool(user,"bodyAureole",true);
                cinematicEffects.HaloAtmosphereOnly=BodyCatalog.Bool(user,"aureoleAtmosphereOnly",true);
                cinematicEffects.HaloBrightness=Read(user,"aureoleBrightness",1f,0f,20f);
                // The night-rim settings read their own keys from the same node.
                cinematicEffects.NightRims.Load(user);
                cinematicEffects.HaloWidth=Read(user,"aureoleWidth",1f,.25f,6f);
                cinematicEffects.HaloFalloff=Read(user,"aureoleFalloff",1f,.25f,3f);
                cinematicEffects.HaloCeiling=Read(user,"aureolePeakBrightness",.06f,0f,.5f);
                cinematicEffects.HaloWarmth=Read(user,"aureoleWarmth",0f,0f,1f);
                cinematicEffects.EclipseEnabled=BodyCatalog.Bool(user,"solarEclipseEnabled",true);
                cinematicEffects.EclipseStrength=Read(user,"solarEclipseStrength",.8f,0f,1f);
                cinematicEffects.EclipseCoronaStrength=Read(user,"solarEclipseCoronaStrength",4.8f,0f,8f);
                cinematicEffects.EclipseSkyDim=Read(user,"solarEclipseSkyDim",.58f,0f,1f);
                cinematicEffects.EclipseSurfaceDesaturation=Read(user,"solarEclipseSurfaceDesaturation",.3f,0f,1f);
                cinematicEffects.EclipseSkyFill=Read(user,"solarEclipseSkyFill",.84f,0f,1f);
                // Each colour channel is a separate clamped key, and alpha is fixed at 1.
                cinematicEffects.EclipseSkyColour=new Color(Read(user,"solarEclipseSkyRed",.1f,0f,1f),Read(user,"solarEclipseSkyGreen",.16f,0f,1f),Read(user,"solarEclipseSkyBlue",.3f,0f,1f),1f);
                cinematicEffects.EclipseHorizonColour=new Color(Read(user,"solarEclipseHorizonRed",1f,0f,1f),Read(user,"solarEclipseHorizonGreen",.28f,0f,1f),Read(user,"solarEclipseHorizonBlue",.13f,0f,1f),1f);
                cinematicEffects.EclipseHorizonGlow=Read(user,"solarEclipseHorizonGlow",.84f,0f,1f);
                cinematicEffects.EclipseCoronaRays=Read(user,"solarEclipseCoronaStructure",.15f,0f,1f);
                cinematicEffects.EclipseCoronaMotion=Read(user,"solarEclipseCoronaMotion",0f,0f,1f);
                cinematicEffects.EclipseAnnularHalo=Read(user,"solarEclipseAnnularHalo",.18f,0f,1f);
                cinematicEffects.EclipseAmberTransition=Read(user,"solarEclipseAmberTransition",.82f,0f,1f);
                cinematicEffects.EclipseDiamondRing=Read(user,"solarEclipseDiamondRing",1f,0f,2f);
                cinematicEffects.EclipseRingBloom=Read(user,"solarEclipseRingBloom",2.4f,0f,6f);
                cinematicEffects.EclipseRingWidth=Read(user,"solarEclipseRingWidth",.075f,.01f,.4f);
                cinematicEffects.EclipseChromoIntensity=Read(user,"solarEclipseChromoIntensity",1.6f,0f,6f);
                cinematicEffects.EclipseChromoWidth=Read(user,"solarEclipseChromoWidth",.012f,.002f,.08f);
                cinematicEffects.EclipseHaloIntensity=Read(user,"solarEclipseHaloIntensity",.85f,0f,5f);
                cinematicEffects.EclipseHaloWidth=Read(user,"solarEclipseHaloWidth",.75f,.1f,3f);
                cinematicEffects.EclipseBeadIntensity=Read(user,"solarEclipseBeadIntensity",1.4f,0f,6f);
                cinematicEffects.EclipseBeadSize=Read(user,"solarEclipseBeadSize",.16f,.02f,.6f);
                cinematicEffects.EclipseMotionSpeed=Read(user,"solarEclipseMotionSpeed",.8f,0f,3f);
                cinematicEffects.EclipseRingMotion=Read(user,"solarEclipseRingMotion",.3f,0f,1f);
                cinematicEffects.EclipseCloudGlow=Read(user,"solarEclipseCloudFill",.94f,0f,1f);
                cinematicEffects.EclipseCloudBounce=Read(user,"solarEclipseCloudBounce",.52f,0f,1f);
                cinematicEffects.EclipseCloudWarmth=Read(user,"solarEclipseCloudWarmth",.42f,0f,1f);
                solarEclipseNativeCloudRays=BodyCatalog.Bool(user,"solarEclipseNativeCloudRays",false);
                cinematicEffects.CloudDetailLight = Read(user, "solarEclipseCloudDetailLight", .66f, 0f, 1f);
                cinematicEffects.CloudShaftLight = Read(user, "solarEclipseCloudShaftLight", .48f, 0f, 1f);
                cinematicEffects.CloudSourceGlow = Read(user, "solarEclipseCloudSourceGlow", .82f, 0f, 1f);
                cinematicEffects.NativePartialCloudLighting = BodyCatalog.Bool(user, "solarEclipseNativePartialCloudLighting", false);
                // Unless the node carries cloud-lighting revision "2", both native eclipse cloud
                // modes are forced off, even if the node sets them to true. Only a saved node with
                // the marker keeps them.
                if(user.GetValue("solarEclipseCloudLightingSafetyRevision")!="2")
                {cinematicEffects.NativePartialCloudLighting=false;solarEclipseNativeCloudRays=false;
                Debug.Log("[MunGlow.CloudLighting] Migrated Recovery-v1 to residual recovery; native eclipse modes OFF. Save settings to retain revision 2.");}
                // The peak brightness must be loaded before the migration checks below, because
                // each of them tests it.
                cinematicEffects.EclipseCeiling=Read(user,"solarEclipsePeakBrightness",2.2f,0f,3f);
                // Auto-migrate the unmodified rc22 preset only. We must not overwrite a user
                // who intentionally dialed modest contrast in this generation.
                if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.12f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.2f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-1.4f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.35f)<1e-4f)
                {
                    cinematicEffects.EclipseSkyFill=.46f;cinematicEffects.EclipseHorizonGlow=.56f;cinematicEffects.EclipseCoronaStrength=2.4f;cinematicEffects.EclipseCeiling=.65f;
                    // Sky dim and the diamond ring move only if they still hold their old preset
                    // values.
                    if(Mathf.Abs(cinematicEffects.EclipseSkyDim-.22f)<1e-4f) cinematicEffects.EclipseSkyDim=0f;
                    if(Mathf.Abs(cinematicEffects.EclipseDiamondRing-1f)<1e-4f) cinematicEffects.EclipseDiamondRing=1.5f;
                    Debug.Log("[MunGlow.Eclipse] Auto-migrated untouched rc22 eclipse visuals to EVE-contrast preset.");
                }
                // Upgrade only the exact EVE-contrast defaults. A modified set is
                // deliberately left untouched so user tuning survives updates.
                if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.46f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.56f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-2.4f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.65f)<1e-4f)
                {
                    // The ceiling is not changed here. It stays at .65, which is what the next
                    // block requires.
                    cinematicEffects.EclipseSkyFill=.62f;cinematicEffects.EclipseHorizonGlow=.72f;cinematicEffects.EclipseCoronaStrength=3.2f;
                    if(Mathf.Abs(cinematicEffects.EclipseCloudGlow-.85f)<1e-4f) cinematicEffects.EclipseCloudGlow=.9f;
                    Debug.Log("[MunGlow.Eclipse] Upgraded untouched EVE contrast preset to warm twilight gradient.");
                }
                if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.62f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.72f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-3.2f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.65f)<1e-4f)
                {
                    cinematicEffects.EclipseSkyFill=.76f;cinematicEffects.EclipseHorizonGlow=.86f;cinematicEffects.EclipseCoronaStrength=4.1f;cinematicEffects.EclipseCeiling=.72f;
                    if(Mathf.Abs(cinematicEffects.EclipseCoronaRays-.55f)<1e-4f) cinematicEffects.EclipseCoronaRays=.78f;
                    Debug.Log("[MunGlow.Eclipse] Untouched warm-twilight preset upgraded to dynamic 360-degree totality.");
                }
                // This step also requires sky dim 0 and corona rays .78, so it runs only if the
                // earlier steps or the saved file produced exactly those values.
                if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.76f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.86f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-4.1f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyDim)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaRays-.78f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.72f)<1e-4f)
                {
                    cinematicEffects.EclipseSkyFill=0f;cinematicEffects.EclipseSkyDim=.58f;cinematicEffects.EclipseHorizonGlow=.94f;cinematicEffects.EclipseCoronaStrength=3.9f;cinematicEffects.EclipseCoronaRays=.76f;
                    Debug.Log("[MunGlow.Eclipse] Upgraded untouched dynamic preset to amber corona + 360 horizon (rev 27).");
                }
                // When the cloud-visual revision marker is not "1", each field is upgraded on its
                // own, and only if it still holds its old default. The log line is written only if
                // at least one field changed.
                if(user.GetValue("solarEclipseCloudVisualRevision")!="1")
                {
                    bool migrated=false;
                    if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.78f)<1e-4f){cinematicEffects.EclipseSkyFill=.84f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.EclipseSurfaceDesaturation-.38f)<1e-4f){cinematicEffects.EclipseSurfaceDesaturation=.30f;migrated=true;}
                    // The horizon colour is replaced only when all three channels match the old
                    // preset.
                    if(Mathf.Abs(cinematicEffects.EclipseHorizonColour.r-1f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonColour.g-.32f)<1e-4f
                        &&Mathf.Abs(cinematicEffects.EclipseHorizonColour.b-.24f)<1e-4f)
                    {cinematicEffects.EclipseHorizonColour=new Color(1f,.28f,.13f,1f);migrated=true;}
                    if(Mathf.Abs(cinematicEffects.EclipseCloudGlow-.8f)<1e-4f){cinematicEffects.EclipseCloudGlow=.94f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.EclipseCloudBounce-.3f)<1e-4f){cinematicEffects.EclipseCloudBounce=.52f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.EclipseCloudWarmth-.18f)<1e-4f){cinematicEffects.EclipseCloudWarmth=.42f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.CloudDetailLight-.45f)<1e-4f){cinematicEffects.CloudDetailLight=.66f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.CloudShaftLight-.35f)<1e-4f){cinematicEffects.CloudShaftLight=.48f;migrated=true;}
                    if(Mathf.Abs(cinematicEffects.CloudSourceGlow-.65f)<1e-4f){cinematicEffects.CloudSourceGlow=.82f;migrated=true;}
                    if(migrated)
                        Debug.Log("[MunGlow.Eclipse] Warm horizon / cloud detail preset applied; custom values were preserved.");
                }
                oceanGlints.Enabled=BodyCatalog.Bool(user,"oceanGlints",true);
                // This is set again next to the glint settings, after the cinematic settings have
                // been loaded.
                oceanGlints.ShadowProvider=cinematicEffects;
                // Ocean shadowing is tied to the glint toggle, so turning off glints also turns
                // off their shadows.
                cinematicEffects.OceanShadowsEnabled=oceanGlints.Enabled;
                oceanGlints.Exposure=Read(user,"oceanGlintExposure",160f,0f,512f);
                oceanGlints.Ceiling=Read(user,"oceanGlintPeakBrightness",.06f,0f,.3f);
                receiverLights.MaximumLights=(int)BodyCatalog.Number(user,"maxReceiverLights",6,4,16);
                receiverLights.SwitchMargin=(float)BodyCatalog.Number(user,"receiverSwitchMargin",.25,0,2);
                postProcessing.Enabled=BodyCatalog.Bool(user,"cinematicPostProcessing",false);
                postProcessing.ToneMapping=BodyCatalog.Bool(user,"cinematicTonemapping",false);
                postProcessing.Bloom=Read(user,"cinematicBloom",.08f,0f,1f);
                postProcessing.Threshold=Read(user,"cinematicBloomThreshold",1.1f,.1f,10f);
                postProcessing.PreserveTufxProfile=BodyCatalog.Bool(user,"preserveTufxProfile",true);
                exposureAdapter.Enabled=BodyCatalog.Bool(user,"nativeExposureAdaptation",true);
                // If the key is absent, GetValue returns null and a built-in profile name is used.
                exposureAdapter.Profile=user.GetValue("exposureProfile")??"Blackrack_TUFX";
                exposureAdapter.SpeedUp=Read(user,"exposureSpeedUp",2.4f,.05f,10f);
                exposureAdapter.SpeedDown=Read(user,"exposureSpeedDown",.65f,.05f,10f);
                // bool.TryParse ignores case and surrounding whitespace. Any missing or unparsable
                // value leaves the field unchanged.
                if(bool.TryParse(user.GetValue("atmosphereTint"),out bool tintSetting)) atmosphereTint=tintSetting;
                if(bool.TryParse(user.GetValue("redMoonEnabled"),out bool redSetting)) redMoonEnabled=redSetting;
                // Self-eclipse composition baseline (distinct so a user
                // deliberately saved at revision 33 is not rewritten by development revisions).
                if(user.GetValue("solarEclipseLightingRevision") != "31"
                   && user.GetValue("solarEclipseLightingRevision") != "32"
                   && user.GetValue("solarEclipseLightingRevision") != "33"
                   && user.GetValue("solarEclipseLightingRevision") != "34"
                   && user.GetValue("solarEclipseLightingRevision") != "35"
                   && user.GetValue("solarEclipseLightingRevision") != "36"
                   && user.GetValue("solarEclipseLightingRevision") != "37"
                   && user.GetValue("solarEclipseLightingRevision") != "38"
                   && user.GetValue("solarEclipseLightingRevision") != "39"
                   && user.GetValue("solarEclipseLightingRevision") != "40"
                   && user.GetValue("solarEclipseLightingRevision") != "41"
                   && user.GetValue("solarEclipseLightingRevision") != "42"
                   && user.GetValue("solarEclipseLightingRevision") != "43")
                {
                    cinematicEffects.EclipseSkyFill = Mathf.Max(.32f, cinematicEffects.EclipseSkyFill);
                    cinematicEffects.EclipseCoronaStrength = 1.8f;
                    cinematicEffects.EclipseCoronaMotion = .08f;
                    cinematicEffects.EclipseCloudWarmth = .45f;
                    Debug.Log("[MunGlow.Eclipse] Twilight preset applied; Save to retain custom changes.");
                }
                string eclipseRevision=user.GetValue("solarEclipseLightingRevision");
                // Revisions 31 and 32 get their own exact-match upgrades. Sky fill and sky colour
                // are upgraded only together, while cloud bounce is upgraded independently.
                if(eclipseRevision=="31"||eclipseRevision=="32")
                {
                    if(Mathf.Abs(cinematicEffects.EclipseSkyFill-.32f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyColour.r-.04f)<1e-4f
                        &&Mathf.Abs(cinematicEffects.EclipseSkyColour.g-.06f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyColour.b-.20f)<1e-4f)
                    {
                        cinematicEffects.EclipseSkyFill=.76f;cinematicEffects.EclipseSkyColour=new Color(.10f,.16f,.30f,1f);
                        Debug.Log("[MunGlow.Eclipse] Upgraded stock dark sky to indigo twilight.");
                    }
                    if(Mathf.Abs(cinematicEffects.EclipseCloudBounce-.32f)<1e-4f){cinematicEffects.EclipseCloudBounce=.48f;}
                }
                // This fires only for revision 36 when every listed field still holds that
                // revision's defaults.
                if(eclipseRevision=="36"&&Mathf.Abs(cinematicEffects.EclipseStrength-.8f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-1.8f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyDim-.58f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseSkyFill-.76f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.94f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaRays-.82f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCoronaMotion-.08f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseAnnularHalo-.78f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCloudBounce-.48f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCloudWarmth-.45f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseDiamondRing-1.5f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCeiling-.72f)<1e-4f)
                {
                    cinematicEffects.EclipseAnnularHalo=0f;cinematicEffects.EclipseCloudWarmth=.25f;cinematicEffects.EclipseCoronaRays=.45f;
                    cinematicEffects.EclipseCoronaMotion=.02f;cinematicEffects.EclipseCloudBounce=.32f;cinematicEffects.EclipseDiamondRing=1f;
                    Debug.Log("[MunGlow.Eclipse] Physical annular preset: removed synthetic amber ring and reduced procedural corona movement.");
                }
                // This fires only for revision 37 with its full untouched set. It leaves corona
                // strength at 1.8 and ceiling at .72, which lets the block at 233 match in the
                // same start.
                if(eclipseRevision=="37"&&Mathf.Abs(cinematicEffects.EclipseStrength-.8f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-1.8f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyDim-.58f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseSurfaceDesaturation-.23f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseSkyFill-.76f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseHorizonGlow-.94f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCoronaRays-.45f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCoronaMotion-.02f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseAnnularHalo)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseDiamondRing-1f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCloudBounce-.32f)<1e-4f
                    &&Mathf.Abs(cinematicEffects.EclipseCloudWarmth-.25f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.72f)<1e-4f)
                {
                    cinematicEffects.EclipseSkyFill=.72f;cinematicEffects.EclipseHorizonGlow=.84f;cinematicEffects.EclipseCoronaRays=.15f;
                    cinematicEffects.EclipseCoronaMotion=0f;cinematicEffects.EclipseAnnularHalo=.18f;cinematicEffects.EclipseCloudBounce=.40f;
                    cinematicEffects.EclipseCloudWarmth=.18f;
                    Debug.Log("[MunGlow.Eclipse] Applied annular reference look: compact golden ring, restrained corona, cool sky, textured cloud residual.");
                }
                // Only the exact untouched predecessor is migrated; any user edit is preserved.
                if(eclipseRevision=="37"&&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-4.8f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-1.5f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseAnnularHalo-.18f)<1e-4f)
                {
                    cinematicEffects.EclipseStrength=1f;cinematicEffects.EclipseCeiling=2.2f;
                    Debug.Log("[MunGlow.Eclipse] Raised annular photosphere strength/HDR headroom; geometry remains real.");
                }
                if(eclipseRevision=="37"&&Mathf.Abs(cinematicEffects.EclipseCoronaStrength-1.8f)<1e-4f&&Mathf.Abs(cinematicEffects.EclipseCeiling-.72f)<1e-4f)
                {
                    cinematicEffects.EclipseCoronaStrength=4.8f;cinematicEffects.EclipseCeiling=1.5f;
                    Debug.Log("[MunGlow.Eclipse] Upgraded untouched corona defaults to brighter extended pearly corona.");
                }
                // The old setting is only reported. Its value is never applied.
                if(bool.TryParse(user.GetValue("eclipseBloodMoonEnabled"),out bool oldEclipse) && oldEclipse)
                    Debug.LogWarning("[MunGlow] Eclipse atmospheric refraction is not implemented; old blood-moon residual setting is ignored.");
                if(bool.TryParse(user.GetValue("cloudLightingEnabled"),out bool cloudEnabled)) cloudLightingEnabled=cloudEnabled;
                if(bool.TryParse(user.GetValue("surfaceEnabled"),out bool surfaceSetting)) surfaceEnabled=surfaceSetting;
                if(bool.TryParse(user.GetValue("panelStartsOpen"),out bool panelOpen)) panelStartsOpen=panelOpen;
                if(bool.TryParse(user.GetValue("toolbarButton"),out bool toolbar)) toolbarButton=toolbar;
                string savedToolbarMode=user.GetValue("toolbarMode");
                // Only a non-empty saved mode replaces the default, after normalisation.
                if(!string.IsNullOrEmpty(savedToolbarMode)) toolbarMode=NormalizeToolbarMode(savedToolbarMode);
                surfaceBrightness=Read(user,"surfaceBrightness",surfaceBrightness,0f,5f);
                discHighlightProtection=BodyCatalog.Bool(user,"discHighlightProtection",true);
                discHighlightKnee=Read(user,"discHighlightKnee",1f,.25f,8f);
                // The ceiling is kept at least 0.05 above the knee. With a knee of 2 and a saved
                // ceiling of 1.5, the ceiling becomes 2.05.
                discHighlightCeiling=Math.Max(discHighlightKnee+.05f,Read(user,"discHighlightCeiling",1.5f,.3f,16f));
                // Read returns a float, and the cast truncates it. A value of 300.7 becomes 300.
                surfaceResolution=(int)Read(user,"surfaceResolution",surfaceResolution,256,1024);
                tintStrength=Read(user,"tintStrength",tintStrength,0f,3f);
                redMoonHorizonStart=Read(user,"redMoonHorizonStart",redMoonHorizonStart,2f,30f);
                redMoonHorizonFull=Read(user,"redMoonHorizonFull",redMoonHorizonFull,-.25f,10f);
                // The full-red horizon angle must stay below the start angle. With a start of 5
                // and a full value of 6, full becomes 4.75.
                if(redMoonHorizonFull>=redMoonHorizonStart) redMoonHorizonFull=redMoonHorizonStart-.25f;
                redMoonStrength=Read(user,"redMoonStrength",redMoonStrength,0f,3f);
                redMoonExposureCompensation=Read(user,"redMoonExposureCompensation",redMoonExposureCompensation,0f,1f);
                eclipseRedStrength=Read(user,"eclipseRedStrength",eclipseRedStrength,0f,3f);
                eclipseResidualLight=Read(user,"eclipseResidualLight",eclipseResidualLight,.001f,.2f);
                cloudAltitude=Read(user,"cloudReferenceAltitude",cloudAltitude,0f,20000f);
                steps=(int)Read(user,"lightMarchSteps",steps,2,32);
                // Empty body names leave the existing names in place. Only the star name is
                // trimmed.
                if(!string.IsNullOrEmpty(user.GetValue("observerBody"))) hostName=user.GetValue("observerBody");
                if(!string.IsNullOrEmpty(user.GetValue("moonBody"))) moonName=user.GetValue("moonBody");
                if(!string.IsNullOrEmpty(user.GetValue("starBody"))) starName=user.GetValue("starBody").Trim();
            }
            // Halo nodes are read even when no MUN_GLOW node exists. A later node with the same
            // name replaces an earlier one in haloDefaults, and unnamed nodes are skipped.
            foreach(ConfigNode haloNode in GameDatabase.Instance.GetConfigNodes("MUN_GLOW_HALO"))
            {
                string haloName=haloNode.GetValue("name");
                if(!string.IsNullOrEmpty(haloName)) haloDefaults[haloName]=ReadHalo(haloNode);
            }
            ReloadBodyUiOverrides();
            // Time.unscaledTime ignores time scale, so the recorded start time is unaffected by
            // pauses or time warp.
            panel=panelStartsOpen; flightStartTime=Time.unscaledTime;
            CreateToolbarButton();
            GameEvents.onGameSceneLoadRequested.Add(new EventData<GameScenes>.OnEvent(OnSceneLoadRequested));
            // This records that the scene-load handler is now registered.
            sceneChangeHooked=true;
            // If no settings node was found, this receives whatever userConfig already held.
            lighting.Configure(userConfig);
            lighting.ReflectedMultiplier=ReflectedLunarMultiplier;
            ReloadCloudLayerProfiles();
            // The pack check has its own try, so a failure there only logs a warning and startup
            // continues.
            try{PackReport.Run(lighting.Catalog,cloudProfiles);}catch(Exception e){Debug.LogWarning("[MunGlow.Pack] Check skipped: "+e.Message);}
            foreach(var profile in cloudProfiles.All) Debug.Log("[MunGlow.Layer] "+profile.Body+"/"+profile.Name+"; "+profile.Reason+"; referenceAltitude="+profile.Height.ToString(CultureInfo.InvariantCulture)+"; colour preserved="+profile.ColourPreserved);
            scattererType=FindType("Scatterer.Scatterer");
            Type eve=FindType("Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer");
            Type skyNode=FindType("Scatterer.SkyNode");
            // Cloud integration needs all three reflected types. If any one is missing, no render
            // patches are applied.
            cloudIntegrationAvailable=scattererType!=null&&eve!=null&&skyNode!=null;
            // The phase adapter also requires the exact assembly versions written here. Any other
            // version disables it and keeps the original scattering.
            phaseAdapterAvailable = cloudIntegrationAvailable
                && eve.Assembly.GetName().Version.ToString() == "3.2.2.0"
                && skyNode.Assembly.GetName().Version.ToString() == "0.908.0.0";
            if(!phaseAdapterAvailable) Debug.LogWarning("[MunGlow] Extended phase adapter unavailable for this EVE/Scatterer version; original scattering retained.");
            if(phaseAdapterAvailable)
            {
                // The renderer's shader property id is read by reflection and cast to int.
                eveDirectionId=(int)OptionalRenderApi.Get(OptionalRenderApi.Find("Utils.ShaderProperties"),"SUNDIR_PROPERTY");
                // If building the lunar volume adapter throws, only a warning is logged, and
                // lunarVolume is left as it was.
                try{lunarVolume=new LunarVolumeAdapter(true);lunarVolume.Enabled=lunarInterLayerShadows;}
                catch(Exception e){Debug.LogWarning("[MunGlow.LunarVolume] Capability check failed: "+e.Message);}
            }
            if(cloudIntegrationAvailable)
            {
                try{
                    // All three targets are resolved before Harmony is created. If a lookup fails
                    // by throwing, it does so before anything has been patched.
                    Require(eve,"OnPreRender");Require(eve,"OnPostRender");Require(skyNode,"UpdatePostProcessMaterialUniforms");
                    harmony=new Harmony(PatchId);
                    // Harmony finalizers run after the patched method even when it throws. This
                    // gives each hook chain a common exit through RenderFinalizer.
                    harmony.Patch(Require(eve,"OnPreRender"),prefix:Hook("BeforeCloudPreparation"),postfix:Hook("AfterCloudPreRender"),finalizer:Hook("RenderFinalizer"));
                    harmony.Patch(Require(eve,"OnPostRender"),postfix:Hook("AfterCloudRender"),finalizer:Hook("RenderFinalizer"));
                    harmony.Patch(Require(skyNode,"UpdatePostProcessMaterialUniforms"),prefix:Hook("BeforeSolarUniforms"),postfix:Hook("AfterSolarUniforms"),finalizer:Hook("RenderFinalizer"));
                    Type ocean=FindType("Scatterer.OceanCommandBuffer");
                    if(phaseAdapterAvailable&&ocean!=null)
                    {
                        // Ocean hooks are added only when the phase adapter is usable and the
                        // ocean type was found.
                        harmony.Patch(Require(ocean,"EnableForThisFrame"),postfix:Hook("AfterOceanEnabled"));
                        harmony.Patch(Require(FindType("Scatterer.OceanCameraUpdateHook"),"updateCameraSpecificUniforms"),postfix:Hook("AfterOceanCameraUniforms"));
                    }
                    if(lunarVolume!=null && lunarVolume.Available)
                    {
                        Type volume=OptionalRenderApi.Find("Atmosphere.LightVolume");
                        Type screenShadows=OptionalRenderApi.Find("Atmosphere.ScreenSpaceShadowsManager");
                        // The lunar volume hooks are static methods on LunarVolumeAdapter, looked
                        // up by name.
                        harmony.Patch(Require(volume,"UpdateSettings"),postfix:new HarmonyMethod(typeof(LunarVolumeAdapter).GetMethod("AfterNativeSettings")));
                        harmony.Patch(Require(screenShadows,"UpdateLightVolumeShadowMaterial"),
                            prefix:new HarmonyMethod(typeof(LunarVolumeAdapter).GetMethod("BeforeSolarShadowRegistration")));
                    }
                }
                catch(Exception e){
                    // A failure at any point disables cloud integration and removes every patch
                    // made under PatchId, so no partial set of hooks remains. The lunar volume is
                    // switched off, while the toolbar and surface lighting stay active.
                    cloudIntegrationAvailable=false;
                    Camera.onPostRender-=EndCamera;
                    Camera.onPreCull-=BeforeCamera;
                    if(harmony!=null)harmony.UnpatchAll(PatchId);
                    harmony=null; if(lunarVolume!=null) lunarVolume.Enabled=false;
                    Debug.LogWarning("[MunGlow] Cloud adapter disabled; toolbar and discs remain active: "+e);
                }
            }
            Debug.Log("[MunGlow.Auto] MunGlow "+PluginVersion+"; "+lighting.Catalog.Summary);
            status = cloudIntegrationAvailable ? "Automatic discovery ready; waiting for flight lighting." : "Automatic surface lighting ready; EVE/Scatterer cloud integration not found.";
            if(cloudIntegrationAvailable)
            {
                Debug.Log("[MunGlow] MunGlow "+PluginVersion+" cloud hook: EVE="+eve.Assembly.GetName().Version+"; Scatterer="+skyNode.Assembly.GetName().Version+"; startup guard="+cloudStartupDelay.ToString()+" s.");
            }
            else Debug.LogWarning("[MunGlow] EVE/Scatterer cloud hook unavailable. Surface lighting remains active.");
            // The camera callbacks are registered whether or not cloud integration succeeded.
            Camera.onPostRender+=EndCamera;
            Camera.onPreCull+=BeforeCamera;
            exposureAdapter.CameraAllowed=ExposureCameraAllowed;
            exposureAdapter.EclipseDusk=EclipseExposureDusk;
            // Every MUNGLOW_REALISM node overwrites these fields, so the last node wins. Gain
            // limiting is on only when both "enabled" and "limitEclipseExposure" are true. If no
            // node exists, the fields keep their prior values.
            foreach(ConfigNode realism in GameDatabase.Instance.GetConfigNodes("MUNGLOW_REALISM"))
            { exposureAdapter.LimitEclipseGain=BodyCatalog.Bool(realism,"enabled",true)&&BodyCatalog.Bool(realism,"limitEclipseExposure",true);
              exposureAdapter.MaximumEclipseGain=BodyCatalog.Number(realism,"maximumEclipseGain",2,1,8); }
            if(exposureAdapter.Enabled && exposureAdapter.Available)
            {
                // The existing Harmony instance is reused when there is one. Otherwise a new one
                // is created with the same PatchId, so a later unpatch covers the exposure hook as
                // well.
                try{if(harmony==null)harmony=new Harmony(PatchId);
                    harmony.Patch(exposureAdapter.RenderMethod,prefix:new HarmonyMethod(typeof(TufxExposureAdapter).GetMethod("BeforeRender")),
                        finalizer:new HarmonyMethod(typeof(TufxExposureAdapter).GetMethod("AfterRender")));
                    // Activate runs only after the patch has been applied. If patching throws, the
                    // adapter is disabled and the message is logged.
                    exposureAdapter.Activate();}
                catch(Exception e){exposureAdapter.Enabled=false;Debug.LogWarning("[MunGlow.Exposure] Native adapter unavailable: "+e.Message);}
            }
            Debug.Log("[MunGlow.CloudLight.Build] RealCloudRecovery-v2 loaded; residual recovery default; native eclipse modes experimental; shader feature 3; controls in Eclipse tab.");
            // Most of this line is fixed text. Only the source count, the phase adapter, the lunar
            // volume, the post-processing flag and the exposure flag are live values.
            Debug.Log("[MunGlow.Capabilities] schema=1; cloudDirectionalSources=1; receiverSources="+receiverLights.MaximumSources+
                "; phaseAdapter="+phaseAdapterAvailable+"; nativeLunarVolume="+(lunarVolume!=null&&lunarVolume.Available)+
                "; lunarVolumeEnabled="+lunarInterLayerShadows+"; PPv2="+postProcessing.Available+"; nativeExposure="+exposureAdapter.Available+
                "; spatialCloudLighting=False; lunarRayBackend=thin-shell-coverage; oceanGlintBackend=native-forward-add");
        }
        catch(Exception e){Fail(e);}
    }
}
