/*
 * Finds the bodies that light the sky by reflected starlight and picks which moon discs get
 * enhanced. It runs at most once per Interval of unscaled time. Tick moves the observer and a
 * cloud-height point, clears the per-pass caches and increments Revision. It then builds one
 * Reflection per visible body, holding direct Terms for its disc and a cloud colour, and publishes
 * the results in Cloud and VisibleBodies. SampleLayer and SampleReflectedLights rank the same kind
 * of light for arbitrary points, so they rely on Tick having set Host and Observer. Visibility
 * estimates how much of a source disc other bodies leave uncovered, and Night turns star
 * elevations into a 0 to 1 darkness factor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class AutoLighting {
 public readonly BodyCatalog Catalog=new BodyCatalog();
 public readonly List<Reflection> VisibleBodies=new List<Reflection>();
 public CelestialBody Host;
 public Vector3d Observer;
 public Vector3d CloudPoint;
 /// <summary>
 /// Winning cloud light source from the last solver pass, or null when no body gave a positive
 /// cloud score.
 /// </summary>
 public Reflection Cloud;
 /// <summary>
 /// Darkness factors from Night: 1 when no allowed star lifts the sky, 0 in full daylight. The
 /// cloud value uses the deeper -14 to -8 degree band and the surface value the -8 to -4 band.
 /// </summary>
 public double CloudNight;
 public double SurfaceNight;
 public string Status="Waiting for bodies";
 /// <summary>
 /// These are defaults; Configure overwrites most of them from the config node, clamped to fixed
 /// ranges, for example MaxSurfaces to 1..8.
 /// </summary>
 public int MaxSurfaces=2;
 public int MaxSecondaryTerms=2;
 public int MaxSecondaryCandidates=10;
 public double Interval=.33;
 public double SwitchMargin=.25;
 public double MinimumAngularDegrees=.05;
 public double MinimumSecondaryFlux=1e-8;
 public double MinimumCloudContribution=5e-8;
 public double SecondarySurfaceGain=1;
 public double DirectDiscExposure=.90;
 public bool Enabled=true;
 public bool SampleSurfaceColour=true;
 public bool SecondarySurfaceLighting;
 public bool AtmosphereTint=true;
 public bool AutoAtmosphereDensity=true;
 public bool DirectDiscHdr=true;
 public bool UseFlightCamera=true;
 public bool FiniteAtmosphericSource=true;
 public int AtmosphericDiscSamples=24;
 public double ReflectedHorizonSoftening=.35;
 /// <summary>
 /// Optional per-body intensity factor, read only through OutputMultiplier.
 /// </summary>
 public Func<CelestialBody,double> ReflectedMultiplier;
 public double TintStrength=1;
 public double SurfaceTintStrength=1;
 public double CloudAltitude=2500;
 public string StellarFluxMode="Auto";
 /// <summary>
 /// Body names that matter only while Enabled is false: they pin the host, the single reflecting
 /// moon and, when not empty, the only star allowed.
 /// </summary>
 string manualHost="",manualMoon="",manualStar="";
 /// <summary>
 /// Advances on every solver pass; the SampleReflectedLights memo compares against it so a new pass
 /// invalidates old results.
 /// </summary>
 public int Revision{get;private set;}
 /// <summary>
 /// Passed by ref to TrySample from ComputeReflectedLights, so once a colour sample succeeds no
 /// further body is sampled until the next Tick resets it.
 /// </summary>
 bool colourSampledThisTick;
 float nextUpdate;
 ConfigNode settings;
 /// <summary>
 /// Body count at the last catalog load; a different count makes Tick reload the catalog.
 /// </summary>
 int count;
 float nextCatalogScan;
 /// <summary>
 /// Body that won the cloud source last pass; Tick keeps it unless a rival beats it by
 /// SwitchMargin.
 /// </summary>
 CelestialBody selected;
 /// <summary>
 /// Bodies enhanced last pass; their surface score gets a 15% bonus so near ties do not flip every
 /// tick.
 /// </summary>
 readonly HashSet<CelestialBody> previousSurfaces=new HashSet<CelestialBody>();
 /// <summary>
 /// Blocker projected onto the plane across the source axis: X and Y are its angular offset from
 /// the source centre in radians, and R is its angular radius.
 /// </summary>
 sealed class Disc {public double X,Y,R;}
 /// <summary>
 /// Blocker stored as an offset from the viewing origin, for the ray tests in SampleVisibility.
 /// </summary>
 sealed class Sphere {public Vector3d Offset;public double Radius;public CelestialBody Body;}
 /// <summary>
 /// Body that may light a target with reflected light. Potential is a cheap estimate that ignores
 /// occlusion and phase, used only for ranking.
 /// </summary>
 sealed class SecondaryCandidate {public BodyCatalog.Entry Source;public Vector3d TargetToSource;public double Distance,Potential;}
 /// <summary>
 /// One light on a disc: either a star (Star set, Secondary false) or a reflecting body (Reflector
 /// set, Secondary true). Direction points from the lit body toward the light.
 /// </summary>
 public sealed class Term {public BodyCatalog.Entry Star,Reflector;public Vector3d Direction;public Color Radiance,SurfaceRadiance;public bool Secondary;public double Incident;}
 /// <summary>
 /// Per-body result of a pass: the Terms that light its disc, its colour on clouds, and the scores
 /// used to rank it.
 /// </summary>
 public sealed class Reflection {
  public BodyCatalog.Entry Body;
  public List<Term> Terms=new List<Term>();
  public Vector3d Direction;
  public Color CloudColour,SurfaceTint=Color.white;
  public double CloudScore,SurfaceScore,Visible,SurfaceFade,AngularDiameter,ObserverDistance;
  public int DirectTerms,SecondaryTerms;
 }
 /// <summary>
 /// One star's light arriving at a body: Direction runs from the body to the star, and Incident is
 /// flux times the star's visibility from the body.
 /// </summary>
 sealed class StarRay {
  public BodyCatalog.Entry Star;
  public Vector3d Direction;
  public double Incident;
  public Color Colour;
 }
 /// <summary>
 /// Star rays reaching one body; Luminance sums Incident times colour luminance over the rays.
 /// </summary>
 sealed class Illumination {
  public readonly List<StarRay> Rays=new List<StarRay>();
  public double Luminance;
 }
 /// <summary>
 /// Per-pass caches keyed by body, or by layer height for layer samples. Tick and ReloadCatalog
 /// clear them because body positions change between passes.
 /// </summary>
 readonly Dictionary<CelestialBody,Illumination> illuminationCache=new Dictionary<CelestialBody,Illumination>();
 readonly Dictionary<CelestialBody,double> approximateFluxCache=new Dictionary<CelestialBody,double>();
 readonly Dictionary<double,List<LayerLight>> layerSampleCache=new Dictionary<double,List<LayerLight>>();
 /// <summary>
 /// One-entry memo for SampleReflectedLights. A hit needs the same frame, Revision, limit and
 /// twilight flag, and an exactly equal point.
 /// </summary>
 int memoFrame=-1,memoRevision=-1,memoLimit=-1;
 bool memoTwilight;
 Vector3d memoPoint;
 List<LayerLight> memoResult;
 /// <summary>
 /// BodyCatalog.Number clamps each value to the given min and max, so a value of 100 for
 /// maxSurfaceBodies yields 8. Recording the body count at the end stops the first Tick from
 /// reloading the catalog straight away.
 /// </summary>
 public void Configure(ConfigNode c){
  settings=c;
  UseFlightCamera=BodyCatalog.Bool(c,"useFlightCamera",true);
  Enabled=BodyCatalog.Bool(c,"autoBodies",true);
  SampleSurfaceColour=BodyCatalog.Bool(c,"sampleSurfaceColour",true);
  SecondarySurfaceLighting=false;
  DirectDiscHdr=BodyCatalog.Bool(c,"discEnhancement",true);
  AutoAtmosphereDensity=BodyCatalog.Bool(c,"autoAtmosphereDensity",true);
  FiniteAtmosphericSource=BodyCatalog.Bool(c,"finiteAtmosphericSource",true);
  AtmosphericDiscSamples=(int)BodyCatalog.Number(c,"atmosphericDiscSamples",24,8,64);
  ReflectedHorizonSoftening=BodyCatalog.Number(c,"reflectedHorizonSoftening",.35,0,.75);
  Interval=BodyCatalog.Number(c,"solverInterval",.33,.1,2);
  SwitchMargin=BodyCatalog.Number(c,"sourceSwitchMargin",.25,.05,2);
  MaxSurfaces=(int)BodyCatalog.Number(c,"maxSurfaceBodies",2,1,8);
  MaxSecondaryTerms=(int)BodyCatalog.Number(c,"maxSecondarySourcesPerBody",2,0,8);MaxSecondaryCandidates=(int)BodyCatalog.Number(c,"maxSecondaryCandidateBodies",10,2,32);MinimumAngularDegrees=BodyCatalog.Number(c,"minimumAngularDiameter",.05,.001,10);MinimumSecondaryFlux=BodyCatalog.Number(c,"minimumSecondaryFlux",1e-8,0,1);MinimumCloudContribution=BodyCatalog.Number(c,"minimumCloudContribution",5e-8,0,1e6);SecondarySurfaceGain=BodyCatalog.Number(c,"secondarySurfaceGain",1,0,100);DirectDiscExposure=BodyCatalog.Number(c,"discExposure",.9,0,4);
  // Manual names become empty when their keys are missing. The flux mode keeps its previous value
  // when the key is missing or empty.
  if(c!=null){manualHost=c.GetValue("observerBody")??"";manualMoon=c.GetValue("moonBody")??"";manualStar=c.GetValue("starBody")??"";string mode=c.GetValue("stellarFluxMode");if(!string.IsNullOrEmpty(mode))StellarFluxMode=NormalizeFluxMode(mode);}
  Catalog.Load(c);count=FlightGlobals.Bodies.Count;
 }
 /// <summary>
 /// Forces a fresh catalog and an immediate solver pass (nextUpdate 0), drops the cloud hysteresis
 /// and every cache, and pushes the next empty-star rescan 10 seconds out.
 /// </summary>
 public void ReloadCatalog(){Catalog.Load(settings);count=FlightGlobals.Bodies.Count;nextCatalogScan=Time.unscaledTime+10;nextUpdate=0;selected=null;illuminationCache.Clear();approximateFluxCache.Clear();layerSampleCache.Clear();memoResult=null;}
 /// <summary>
 /// Matches names without regard to case; any other text, such as "physics", becomes "Auto".
 /// </summary>
 static string NormalizeFluxMode(string mode){if(string.Equals(mode,"Physical",StringComparison.OrdinalIgnoreCase))return "Physical";if(string.Equals(mode,"PackCurve",StringComparison.OrdinalIgnoreCase))return "PackCurve";return "Auto";}
 public void Tick(){
  Vessel v=FlightGlobals.ActiveVessel;
  // Outside flight, or with the map open, the outputs are cleared so consumers render no reflected
  // light.
  if(!HighLogic.LoadedSceneIsFlight||v==null||v.mainBody==null||MapView.MapIsEnabled){Cloud=null;VisibleBodies.Clear();Host=null;selected=null;Status="No flight observer / map";return;}
  // A new main body resets hysteresis and forces a pass this frame instead of waiting for the
  // interval.
  CelestialBody mainBody=v.mainBody;if(mainBody!=Host){Host=mainBody;selected=null;nextUpdate=0;Cloud=null;VisibleBodies.Clear();memoResult=null;}
  if(Time.unscaledTime<nextUpdate)return;
  nextUpdate=Time.unscaledTime+(float)Interval;
  // Reloads the catalog when bodies were added or removed, or retries every 10 seconds while no
  // emitting star has been found.
  if(count!=FlightGlobals.Bodies.Count||(Catalog.Stars.Count==0&&Time.unscaledTime>=nextCatalogScan)){Catalog.Load(settings);count=FlightGlobals.Bodies.Count;nextCatalogScan=Time.unscaledTime+10;}
  // Positions have moved since the last pass, so the cached illumination and layer samples are
  // stale.
  Revision++;illuminationCache.Clear();approximateFluxCache.Clear();layerSampleCache.Clear();
  Observer=v.GetWorldPos3D();
  // The flight camera position is preferred over the vessel position when that camera is active.
  if(UseFlightCamera&&FlightCamera.fetch!=null){Camera camera=BodyCatalog.RuntimeObject(FlightCamera.fetch,"mainCamera") as Camera;if(camera!=null&&camera.isActiveAndEnabled)Observer=camera.transform.position;}
  Vector3d up=(Observer-Host.position).normalized;
  // The cloud point sits straight above the observer at the catalog's CloudHeight when that is 0
  // or more, otherwise at CloudAltitude, capped at 90% of the atmosphere depth. Bodies without an
  // atmosphere put it on the surface. Example: height 2500 with a 2000 m atmosphere gives 1800 m.
  BodyCatalog.Entry hostEntry=Catalog.Get(Host);var cloudHeight=hostEntry!=null&&hostEntry.CloudHeight>=0?hostEntry.CloudHeight:CloudAltitude;CloudPoint=Host.position+up*(Host.Radius+(Host.atmosphere?Math.Min(cloudHeight,Host.atmosphereDepth*.9):0));
  Cloud=null;VisibleBodies.Clear();
  // In manual mode nothing is lit unless the player orbits the named observer body.
  if(!Enabled&&Host!=FlightGlobals.GetBodyByName(manualHost)){Status="Manual observer mismatch: "+manualHost;return;}
  if(Catalog.Stars.Count==0){Status="No emitting stars found; add a BODY override";return;}
  CloudNight=Night(CloudPoint,-14,-8);SurfaceNight=Night(Observer,-8,-4);
  Reflection bestCloud=null,bestSurface=null;bool sampled=false;colourSampledThisTick=false;
  foreach(BodyCatalog.Entry b in Catalog.Bodies){
   // Skips the host, bodies without a scaled-space object and, in manual mode, every body except
   // the named moon.
   if(b.Body==Host||b.Body.scaledBody==null)continue;if(!Enabled&&b.Body!=FlightGlobals.GetBodyByName(manualMoon))continue;
   // An observer inside a body's radius cannot see its disc.
   Vector3d vc=b.Body.position-Observer;double dist=vc.magnitude;if(dist<=b.Body.Radius)continue;
   double angular=DiscGeometry.AngularDiameter(b.Body.Radius,dist);if(angular<MinimumAngularDegrees)continue;
   double vis=Visibility(Observer,b.Body,null);if(vis<=0)continue;
   // TrySample takes at most one successful colour sample per pass.
   TrySample(b,ref sampled);
   // SurfaceFade copies SurfaceNight, so disc enhancement shrinks toward 0 in daylight.
   Reflection term=new Reflection();term.Body=b;term.AngularDiameter=angular;term.ObserverDistance=dist;term.Visible=vis;term.Direction=vc/dist;term.SurfaceFade=SurfaceNight;
   double cloudDistance=(b.Body.position-CloudPoint).magnitude;Vector3d cloudToBody=(b.Body.position-CloudPoint).normalized;
   double cv=Visibility(CloudPoint,b.Body,null);
   Color cloud=Color.black;double surface=0;
   foreach(StarRay ray in GetIllumination(b).Rays){
    Color directionalColour=BodyCatalog.Multiply(ray.Colour,Catalog.DiscColour.Evaluate(b,-cloudToBody,ray.Direction));
    // With disc enhancement on, each star ray becomes a direct Term with radiance equal to star
    // colour times Incident times albedo over the reference albedo times exposure, capped at 8. A
    // gain of 12 is therefore clipped to 8. The surface score adds the light the lit phase sends
    // to the observer: the Lambert phase between the star direction and the body-to-observer
    // direction, times the disc's angular area.
    if(DirectDiscHdr&&DirectDiscExposure>0){double directGain=ray.Incident*b.Albedo/GlowPhysics.ReferenceAlbedo*DirectDiscExposure;if(directGain>0){Term direct=new Term();direct.Star=ray.Star;direct.Direction=ray.Direction;direct.Secondary=false;direct.Incident=ray.Incident;direct.Radiance=ray.Colour*(float)Math.Min(8,directGain);direct.Radiance.a=1;direct.SurfaceRadiance=direct.Radiance;term.Terms.Add(direct);term.DirectTerms++;double directIr=MoonMath.Lambert(Vector3d.Dot(ray.Direction,-term.Direction));surface+=ray.Incident*b.Albedo*directIr*GlowPhysics.AngularArea(b.Body.Radius,dist)*DirectDiscExposure;}}
    // Phase seen from the cloud point: ray.Direction runs from body to star and -cloudToBody from
    // body to cloud, giving 1 at full phase and 0 at new.
    double rtsIr=MoonMath.Lambert(Vector3d.Dot(ray.Direction,-cloudToBody));
    // Reflected irradiance at the cloud point's distance, scaled by the body's visibility from the
    // cloud point and the shared output multiplier.
    double cc=GlowPhysics.SecondaryIrradiance(ray.Incident,b.Albedo,b.Body.Radius,cloudDistance,rtsIr)*cv*OutputMultiplier(b);
    if(cc<=0)continue;
    cloud.r+=(float)cc*directionalColour.r;cloud.g+=(float)cc*directionalColour.g;cloud.b+=(float)cc*directionalColour.b;
   }
   // Secondary terms add to the same surface score, so light from other bodies can lift a disc
   // into VisibleBodies.
   if(SecondarySurfaceLighting&&MaxSecondaryTerms>0)AddSecondarySurfaceTerms(term,b,dist,ref surface,ref sampled);
   Color sky=AtmosphereTint?ReflectedAtmosphericColour(CloudPoint,b.Body):Color.white;
   // The surface tint is computed only for discs that have terms; the others stay white.
   term.SurfaceTint=term.Terms.Count>0&&SurfaceTintStrength>0?AtmosphericColour(Observer,b.Body.position,SurfaceTintStrength,b.Body.Radius):Color.white;
   // Cloud colour is reflected light times sky transmission times CloudNight, weighted by
   // ContributionWeight against MinimumCloudContribution. The score gets the same weight, so
   // ranking matches what is drawn. Last pass's enhanced bodies get a 1.15 factor on surface
   // score, for example 1.0e-6 becomes 1.15e-6.
   term.CloudColour=BodyCatalog.Multiply(cloud,sky)*(float)CloudNight;term.CloudColour.a=1;term.CloudScore=BodyCatalog.Luminance(term.CloudColour);double cloudWeight=GlowPhysics.ContributionWeight(term.CloudScore,MinimumCloudContribution);term.CloudColour*=(float)cloudWeight;term.CloudColour.a=1;term.CloudScore*=cloudWeight;term.SurfaceScore=surface*vis*(previousSurfaces.Contains(b.Body)?1.15:1);
   // Last pass's cloud source is kept as the incumbent for the hysteresis test below.
   if(b.Body==selected)bestSurface=term;
   if(bestCloud==null||term.CloudScore>bestCloud.CloudScore)bestCloud=term;
   // A disc is enhanced only if it has at least one term and its surface score reaches
   // MinimumSecondaryFlux.
   if(term.Terms.Count>0&&term.SurfaceScore>=MinimumSecondaryFlux)VisibleBodies.Add(term);
  }
  // The incumbent stays unless ReplaceSource finds that the best rival beats it by SwitchMargin,
  // which prevents flicker between near-equal sources.
  if(bestSurface!=null&&bestCloud!=null&&!GlowPhysics.ReplaceSource(bestSurface.CloudScore,bestCloud.CloudScore,SwitchMargin))bestCloud=bestSurface;
  // A best score of zero means no cloud light; selected follows the result, so it is cleared too.
  Cloud=bestCloud!=null&&bestCloud.CloudScore>0?bestCloud:null;selected=Cloud==null?null:Cloud.Body.Body;
  VisibleBodies.Sort(delegate(Reflection a,Reflection b){return b.SurfaceScore.CompareTo(a.SurfaceScore);});
  // Sorted by descending score, then trimmed, so only the MaxSurfaces strongest discs remain.
  if(VisibleBodies.Count>MaxSurfaces)VisibleBodies.RemoveRange(MaxSurfaces,VisibleBodies.Count-MaxSurfaces);
  previousSurfaces.Clear();foreach(Reflection t in VisibleBodies)previousSurfaces.Add(t.Body.Body);
  // Publishes the sampling result so later ComputeReflectedLights calls in this pass do not sample
  // again.
  colourSampledThisTick=sampled;
  Status=Host.name+" | stars "+Catalog.Stars.Count+" | enhanced discs "+VisibleBodies.Count+" | cloud source "+(Cloud==null?"none":Cloud.Body.Body.name)+" | flux "+StellarFluxMode;
 }
 /// <summary>
 /// Reflected light chosen for a point or layer. Colour already includes night and atmospheric
 /// transmission, RawFlux excludes both, and Reason explains empty results.
 /// </summary>
 public sealed class LayerLight {
  public CelestialBody Source;
  public Color Colour=Color.black;
  public Vector3 Direction;
  public double Night;
  public double AngularRadius;
  public string Reason="no observer";
  public double Height,Visible,Elevation,AirTransmission,RawFlux;
 }
 /// <summary>
 /// Returns the brightest reflected light at a height above the observer's ground point. The
 /// previous source is kept unless another beats it by SwitchMargin.
 /// </summary>
 public LayerLight SampleLayer(double height,CelestialBody previous){
  LayerLight empty=new LayerLight();empty.Height=height;
  if(Host==null||(!Enabled&&Host!=FlightGlobals.GetBodyByName(manualHost)))return empty;
  // Negative heights are treated as 0 for the position, but the cache below keys on the height as
  // given.
  Vector3d up=(Observer-Host.position).normalized;Vector3d p=Host.position+up*(Host.Radius+Math.Max(0,height));
  empty.Night=Night(p,-14,-8);
  if(empty.Night<=0){empty.Reason="daylight at layer";return empty;}
  List<LayerLight> ranked;
  // Ranks every catalog body once per height per pass; later calls with that height reuse the list
  // until Tick clears it.
  if(!layerSampleCache.TryGetValue(height,out ranked)){ranked=SampleReflectedLights(p,Catalog.Bodies.Count,true);layerSampleCache[height]=ranked;}
  if(ranked.Count==0){empty.Reason="no visible reflector above threshold";return empty;}
  LayerLight best=ranked[0];
  // Walks the ranked list for the previous source and keeps it when the top entry does not beat it
  // by SwitchMargin.
  foreach(LayerLight r in ranked)if(r.Source==previous&&!GlowPhysics.ReplaceSource(BodyCatalog.Luminance(r.Colour),BodyCatalog.Luminance(best.Colour),SwitchMargin)){best=r;break;}
  // Returns a fresh object so caller changes cannot alter the cached list, with Height set to the
  // requested value.
  return new LayerLight(){Source=best.Source,Direction=best.Direction,Colour=best.Colour,Night=best.Night,AngularRadius=best.AngularRadius,Height=height,Reason=best.Reason,Visible=best.Visible,Elevation=best.Elevation,AirTransmission=best.AirTransmission,RawFlux=best.RawFlux};
 }
 public List<LayerLight> SampleReflectedLights(Vector3d point,int limit,bool cloudTwilight){
  // Exact coordinate equality is required, so any moved point recomputes.
  int frame=Time.frameCount;if(memoResult!=null&&memoFrame==frame&&memoRevision==Revision&&memoLimit==limit&&memoTwilight==cloudTwilight&&memoPoint.x==point.x&&memoPoint.y==point.y&&memoPoint.z==point.z)return memoResult;
  var result=ComputeReflectedLights(point,limit,cloudTwilight);
  memoFrame=frame;memoRevision=Revision;memoLimit=limit;memoTwilight=cloudTwilight;memoPoint=point;memoResult=result;return result;
 }
 /// <summary>
 /// Ranks bodies by the luminance of the reflected colour each sends to point, with the same phase,
 /// visibility, tint and night factors Tick uses for clouds.
 /// </summary>
 List<LayerLight> ComputeReflectedLights(Vector3d point,int limit,bool cloudTwilight){
  List<LayerLight> ranked=new List<LayerLight>();
  if(Host==null||limit<=0||(!Enabled&&Host!=FlightGlobals.GetBodyByName(manualHost)))return ranked;
  // cloudTwilight selects the deeper cloud band (-14 to -8 degrees) instead of the surface band
  // (-8 to -4).
  double night=cloudTwilight?Night(point,-14,-8):Night(point,-8,-4);
  if(night<=0)return ranked;
  foreach(BodyCatalog.Entry b in Catalog.Bodies){
   if(b.Body==Host||(!Enabled&&b.Body!=FlightGlobals.GetBodyByName(manualMoon)))continue;
   Vector3d v=b.Body.position-point;double d=v.magnitude;if(d<=b.Body.Radius)continue;
   double angular=DiscGeometry.AngularDiameter(b.Body.Radius,d);if(angular<MinimumAngularDegrees)continue;
   double visibility=Visibility(point,b.Body,null);if(visibility<=0)continue;
   TrySample(b,ref colourSampledThisTick);
   Color c=Color.black;
   foreach(StarRay ray in GetIllumination(b).Rays){
    double ir=MoonMath.Lambert(Vector3d.Dot(ray.Direction,-v/d));
    double f=GlowPhysics.SecondaryIrradiance(ray.Incident,b.Albedo,b.Body.Radius,d,ir)*visibility*OutputMultiplier(b);
    Color r=BodyCatalog.Multiply(ray.Colour,Catalog.DiscColour.Evaluate(b,-v/d,ray.Direction));
    c.r+=(float)f*r.r;c.g+=(float)f*r.g;c.b+=(float)f*r.b;
   }
   // RawFlux is captured before sky tint and night scaling.
   double rawFlux=BodyCatalog.Luminance(c);
   Color sky=AtmosphereTint?ReflectedAtmosphericColour(point,b.Body):Color.white;
   c=BodyCatalog.Multiply(c,sky);
   c*=(float)night;c.a=1;
   // Bodies whose weighted contribution is zero are left out of the ranking entirely.
   double contribution=GlowPhysics.ContributionWeight(BodyCatalog.Luminance(c),MinimumCloudContribution);if(contribution<=0)continue;
   c*=(float)contribution;c.a=1;
   // Elevation in degrees above the plane perpendicular to the local up direction, without horizon
   // dip.
   double elevation=Math.Asin(GlowPhysics.Clamp(Vector3d.Dot((point-Host.position).normalized,v/d),-1,1))*180/Math.PI;
   // AngularRadius is half the angular diameter converted from degrees to radians; a 0.5 degree
   // disc gives about 0.00436.
   ranked.Add(new LayerLight(){Source=b.Body,Direction=v/d,Colour=c,Night=night,AngularRadius=.5*angular*Math.PI/180,Reason="selected",Visible=visibility,Elevation=elevation,AirTransmission=BodyCatalog.Luminance(sky),RawFlux=rawFlux});
  }
  // Brightest first; equal luminances fall back to ordinal name order so the ranking is
  // repeatable.
  ranked.Sort(delegate(LayerLight a,LayerLight b){int by=BodyCatalog.Luminance(b.Colour).CompareTo(BodyCatalog.Luminance(a.Colour));return by==0?StringComparer.Ordinal.Compare(a.Source.name,b.Source.name):by;});
  if(ranked.Count>limit)ranked.RemoveRange(limit,ranked.Count-limit);
  return ranked;
 }
 /// <summary>
 /// Star rays reaching a body, cached per pass. Stars whose flux or visible incident light falls
 /// below 1e-15 are dropped. Visibility ignores the lit body itself so its own sphere does not hide
 /// the star.
 /// </summary>
 Illumination GetIllumination(BodyCatalog.Entry body){
  Illumination cached;if(illuminationCache.TryGetValue(body.Body,out cached))return cached;
  Illumination result=new Illumination();
  foreach(BodyCatalog.Entry star in Catalog.Stars){
   if(!StarAllowed(star))continue;
   Vector3d v=star.Body.position-body.Body.position;
   double flux=StellarFlux(star,v.magnitude);if(flux<1e-15)continue;
   double starVisibility=Visibility(body.Body.position,star.Body,body.Body);
   double incident=flux*starVisibility;if(incident<1e-15)continue;
   StarRay ray=new StarRay();ray.Star=star;ray.Direction=v.normalized;ray.Incident=incident;ray.Colour=star.Colour;
   result.Rays.Add(ray);result.Luminance+=incident*BodyCatalog.Luminance(ray.Colour);
  }
  illuminationCache[body.Body]=result;return result;
 }
 /// <summary>
 /// Cheaper per-pass estimate of total starlight at a body, with no occlusion test. It serves only
 /// to rank secondary candidates.
 /// </summary>
 double ApproximateIncident(BodyCatalog.Entry body){
  double cached;if(approximateFluxCache.TryGetValue(body.Body,out cached))return cached;
  double result=0;
  foreach(BodyCatalog.Entry star in Catalog.Stars){
   if(!StarAllowed(star))continue;
   Vector3d v=star.Body.position-body.Body.position;double distance=v.magnitude;
   double flux=StellarFlux(star,distance);
   result+=flux*BodyCatalog.Luminance(star.Colour);
  }
  approximateFluxCache[body.Body]=result;return result;
 }
 /// <summary>
 /// Adds light reflected onto target by other bodies. Candidates are ranked by cheap Potential and
 /// cut to MaxSecondaryCandidates, then get exact visibility and phase. The MaxSecondaryTerms with
 /// the highest observer-facing score become Terms and add to surfaceScore.
 /// </summary>
 void AddSecondarySurfaceTerms(Reflection targetFrame,BodyCatalog.Entry target,double observerDistance,ref double surfaceScore,ref bool sampled){
  List<SecondaryCandidate> candidates=new List<SecondaryCandidate>();
  foreach(BodyCatalog.Entry source in Catalog.Bodies){
   if(source==target||source.Body==target.Body)continue;
   Vector3d sourceOffset=source.Body.position-target.Body.position;double distance=sourceOffset.magnitude;
   // Pairs closer than the larger radius overlap and are skipped.
   if(distance<=Math.Max(source.Body.Radius,target.Body.Radius))continue;
   double apparentRadius=source.Body.Radius/distance;
   // Potential is incident light times albedo times the squared apparent radius times the output
   // multiplier. A 200 km body 10,000 km away contributes a factor of 4e-4.
   double potential=ApproximateIncident(source)*source.Albedo*apparentRadius*apparentRadius*OutputMultiplier(source);
   // The cut is a tenth of MinimumSecondaryFlux, looser than the final incident test, because
   // Potential leaves out phase.
   if(potential<MinimumSecondaryFlux*.1)continue;
   SecondaryCandidate candidate=new SecondaryCandidate();candidate.Source=source;candidate.TargetToSource=sourceOffset;candidate.Distance=distance;candidate.Potential=potential;candidates.Add(candidate);
  }
  candidates.Sort(delegate(SecondaryCandidate a,SecondaryCandidate b){return b.Potential.CompareTo(a.Potential);});
  if(candidates.Count>MaxSecondaryCandidates)candidates.RemoveRange(MaxSecondaryCandidates,candidates.Count-MaxSecondaryCandidates);
  List<Term> ranked=new List<Term>();List<double> incidents=new List<double>(),scores=new List<double>();
  foreach(SecondaryCandidate candidateSource in candidates){
   BodyCatalog.Entry source=candidateSource.Source;
   // The target is ignored as a blocker so its own sphere does not occlude the source.
   double visibility=Visibility(target.Body.position,source.Body,target.Body);if(visibility<=0)continue;
   TrySample(source,ref sampled);
   Illumination illumination=GetIllumination(source);if(illumination.Rays.Count==0)continue;
   Color radiance=Color.black;double incident=0;
   // toTarget points from source to target; the phase and disc colour use it because the target
   // views the source from that side.
   Vector3d toTarget=-candidateSource.TargetToSource;
   foreach(StarRay ray in illumination.Rays){
    double inclination=MoonMath.Lambert(Vector3d.Dot(ray.Direction,toTarget.normalized));
    double flux=GlowPhysics.SecondaryIrradiance(ray.Incident,source.Albedo,source.Body.Radius,candidateSource.Distance,inclination)*visibility*OutputMultiplier(source);if(flux<=0)continue;
    Color directionalColour=BodyCatalog.Multiply(ray.Colour,Catalog.DiscColour.Evaluate(source,toTarget.normalized,ray.Direction));
    radiance.r+=(float)flux*directionalColour.r;radiance.g+=(float)flux*directionalColour.g;radiance.b+=(float)flux*directionalColour.b;
    incident+=flux*BodyCatalog.Luminance(directionalColour);
   }
   if(incident<MinimumSecondaryFlux)continue;
   Color surfaceRadiance=radiance*(float)SecondarySurfaceGain;surfaceRadiance.a=1;
   Term term=new Term();
   term.Reflector=source;
   term.Direction=candidateSource.TargetToSource/candidateSource.Distance;term.Secondary=true;term.Incident=incident;term.Radiance=surfaceRadiance;term.SurfaceRadiance=surfaceRadiance;
   // Scores the term by how much of the face it lights turns toward the observer, times the target
   // disc's angular area.
   Vector3d targetToObserver=-targetFrame.Direction;
   double ir=MoonMath.Lambert(Vector3d.Dot(term.Direction,targetToObserver));
   double area=GlowPhysics.AngularArea(target.Body.Radius,observerDistance);
   double score=incident*SecondarySurfaceGain*ir*area;
   ranked.Add(term);incidents.Add(incident);scores.Add(score);
  }
  // Selection sort by score that swaps ranked, incidents and scores together, keeping the three
  // lists aligned.
  for(int i=0;i<ranked.Count;i++)for(int j=i+1;j<ranked.Count;j++)if(scores[j]>scores[i]){Term ts=ranked[i];ranked[i]=ranked[j];ranked[j]=ts;double temp=incidents[i];incidents[i]=incidents[j];incidents[j]=temp;temp=scores[i];scores[i]=scores[j];scores[j]=temp;}
  int limit=Math.Min(MaxSecondaryTerms,ranked.Count);
  for(int i=0;i<limit;i++){targetFrame.Terms.Add(ranked[i]);targetFrame.SecondaryTerms++;surfaceScore+=scores[i];}
 }
 /// OUTPUT MULTIPLIER: cloud/surface authorities and secondaries must use exactly the same
 /// cross-pack intensity factor. Fail closed to 1.0 for missing or malformed values.
 double OutputMultiplier(BodyCatalog.Entry body){if(body==null||body.Body==null||ReflectedMultiplier==null)return 1;double value=1;try{value=ReflectedMultiplier(body.Body);}catch{value=1;}return GlowPhysics.Finite(value)?GlowPhysics.Clamp(value,0,3):1;}
 /// <summary>
 /// Does nothing when sampling is off, a sample already succeeded, or entry is null. Otherwise the
 /// flag takes SampleColour's result, so a failed sample lets the next body try.
 /// </summary>
 void TrySample(BodyCatalog.Entry entry,ref bool sampled){if(!SampleSurfaceColour||sampled||entry==null)return;sampled=Catalog.SampleColour(entry);}
 /// <summary>
 /// With Enabled on or no star name set, every catalog star is allowed; otherwise only the named
 /// one.
 /// </summary>
 bool StarAllowed(BodyCatalog.Entry star){return Enabled||string.IsNullOrEmpty(manualStar)||star.Body==FlightGlobals.GetBodyByName(manualStar);}
 double StellarFlux(BodyCatalog.Entry star,double distance){
  if(star==null)return 0;
  return star.FluxAt(distance,StellarFluxMode);
 }
 /// <summary>
 /// Darkness at a point. Each allowed star adds flux times colour luminance times its visibility,
 /// times a smoothstep of elevation plus horizon dip between start and end degrees. The host is
 /// ignored as a blocker because the elevation ramp already handles the horizon.
 /// </summary>
 double Night(Vector3d point,double start,double end){
  Vector3d up=(point-Host.position).normalized;
  double dip=GlowPhysics.HorizonDip(Host.Radius,(point-Host.position).magnitude);
  double emitted=0;
  foreach(BodyCatalog.Entry star in Catalog.Stars){
   if(!StarAllowed(star))continue;
   Vector3d v=star.Body.position-point;
   double elevation=Math.Asin(GlowPhysics.Clamp(Vector3d.Dot(up,v.normalized),-1,1))*180/Math.PI;
   double flux=StellarFlux(star,v.magnitude);
   emitted+=flux*BodyCatalog.Luminance(star.Colour)*Visibility(point,star.Body,Host)*GlowPhysics.Smooth(start,end,elevation+dip);
  }
  // Emitted 0 gives 1 (full night), and 0.1 or more gives 0.
  return 1-GlowPhysics.Smooth(.0001,.1,emitted);
 }
 /// <summary>
 /// Sky transmission toward a reflecting body. The elevation includes horizon dip, and
 /// HorizonExtinctionStrength with ReflectedHorizonSoftening sets how strongly the atmosphere acts
 /// near the horizon.
 /// </summary>
 Color ReflectedAtmosphericColour(Vector3d point,CelestialBody source){
  Vector3d toHost=point-Host.position;Vector3d toSource=source.position-point;
  double elevation=Math.Asin(GlowPhysics.Clamp(Vector3d.Dot(toHost.normalized,toSource.normalized),-1,1))*180/Math.PI+GlowPhysics.HorizonDip(Host.Radius,toHost.magnitude);
  double strength=TintStrength*GlowPhysics.HorizonExtinctionStrength(elevation,ReflectedHorizonSoftening);
  return AtmosphericColour(point,source.position,strength,source.Radius);
 }
 /// <summary>
 /// Per-channel transmission through the host atmosphere from point toward source. The result is
 /// white when there is no atmosphere or strength is 0 or less.
 /// </summary>
 public Color AtmosphericColour(Vector3d point,Vector3d source,double strength,double sourceRadius=0){
  if(Host==null||!Host.atmosphere||Host.atmosphereDepth<=0||strength<=0)return Color.white;
  Vector3d toPoint=point-Host.position;Vector3d toSource=source-point;
  double observerAltitude=toPoint.magnitude;
  // Scale height defaults to a fourteenth of atmosphere depth unless the catalog gives a positive
  // one.
  double scale=Host.atmosphereDepth/14;
  BodyCatalog.Entry entry=Catalog.Get(Host);
  if(entry!=null&&entry.ScaleHeight>0)scale=entry.ScaleHeight;
  // Fallback extinction per channel, largest for blue.
  Color extinction=entry==null?new Color(.035f,.085f,.18f):entry.Extinction;
  double autoScale=AutoAtmosphereDensity&&entry!=null?entry.AtmosphereOpticalScale:1;
  // A finite source is averaged over AtmosphericDiscSamples points across its disc, with angular
  // radius asin(radius / distance).
  if(FiniteAtmosphericSource&&sourceRadius>0&&toSource.magnitude>sourceRadius){
   double[] t=AtmosphereMath.DiscTransmission(observerAltitude,Vector3d.Dot(toPoint.normalized,toSource.normalized),Host.Radius,Host.atmosphereDepth,scale,toSource.magnitude,Math.Asin(sourceRadius/toSource.magnitude),extinction.r,extinction.g,extinction.b,strength*autoScale,AtmosphericDiscSamples);
   return new Color((float)t[0],(float)t[1],(float)t[2],1);
  }
  double ray=AtmosphereMath.Column(observerAltitude,Vector3d.Dot(toPoint.normalized,toSource.normalized),Host.Radius,Host.atmosphereDepth,scale,toSource.magnitude);
  // A negative column is treated as a fully blocked path.
  if(ray<0)return Color.black;double column=Math.Max(0,ray);
  double s=strength*autoScale;
  return new Color((float)AtmosphereMath.Transmission(column,extinction.r,s),(float)AtmosphereMath.Transmission(column,extinction.g,s),(float)AtmosphereMath.Transmission(column,extinction.b,s),1);
 }
 /// <summary>
 /// Fraction 0 to 1 of the source disc visible from origin. It skips the source, the ignored
 /// bodies, bodies with zero radius and catalog-excluded bodies. It uses a horizon formula for a
 /// lone host, sphere ray sampling for large discs or blockers, exact circle overlap for one disc,
 /// and otherwise 96 points over the disc.
 /// </summary>
 public double Visibility(Vector3d origin,CelestialBody source,CelestialBody ignore,CelestialBody secondIgnore=null){
  // An origin inside the source counts as fully visible.
  Vector3d toSource=source.position-origin;double dist=toSource.magnitude;if(dist<=source.Radius)return 1;
  Vector3d axis=toSource/dist;
  // Picks a helper axis that is not nearly parallel, so the cross products give a stable
  // orthonormal frame.
  Vector3d side=Math.Abs(axis.y)<.9?new Vector3d(0,1,0):new Vector3d(1,0,0);
  Vector3d u=Vector3d.Cross(axis,side).normalized;
  Vector3d v=Vector3d.Cross(u,axis).normalized;
  double half=Math.Asin(GlowPhysics.Clamp(source.Radius/dist,0,1));
  if(half<=0)return 0;
  List<Disc> discs=new List<Disc>();
  List<Sphere> spheres=new List<Sphere>();
  // Sources wider than 0.05 rad in half-angle go to the ray-sampled path.
  bool softEdge=half>.05;
  foreach(CelestialBody b in FlightGlobals.Bodies){
   if(b==source||b==ignore||b==secondIgnore||b.Radius<=0)continue;    BodyCatalog.Entry blocker=Catalog.Get(b);if(blocker!=null&&blocker.Excluded)continue;    Vector3d vc=b.position-origin;double d=vc.magnitude;
   // Bodies entirely farther than the far side of the source cannot block it.
   if(d<1e-6||d-b.Radius>=dist+source.Radius)continue;
   // An origin more than 1 m inside a blocker sees nothing.
   if(d<b.Radius-1)return 0;
  Vector3d n=vc/d;   double angle=Math.Acos(GlowPhysics.Clamp(Vector3d.Dot(n,axis),-1,1));
   double blockR=Math.Asin(GlowPhysics.Clamp(b.Radius/d,0,1));
   // No angular overlap between blocker and source disc.
   if(angle>=half+blockR)continue;
   // Large blockers, or blockers at or beyond the source distance, need true ray tests instead of
   // flat discs.
   spheres.Add(new Sphere{Offset=vc,Radius=b.Radius,Body=b});softEdge=softEdge||blockR>.05||d>=dist;
   double x=Vector3d.Dot(n,u),y=Vector3d.Dot(n,v);
   double projected=Math.Sqrt(x*x+y*y);
   // Places the blocker in the tangent plane at its angular separation along its projected
   // direction.
   discs.Add(new Disc{X=projected>1e-15?angle*x/projected:0,Y=projected>1e-15?angle*y/projected:0,R=blockR});
  }
  if(discs.Count==0)return 1;
  // When only the host blocks a small source (half-angle up to 0.035 rad) and the origin is within
  // 5% above the surface, the horizon formula with dip replaces sampling.
  if(spheres.Count==1&&spheres[0].Body==Host&&half<=.035){
   Vector3d local=origin-Host.position;
   if(local.magnitude<=Host.Radius*1.05){
    double altitude=Math.Asin(GlowPhysics.Clamp(Vector3d.Dot(local.normalized,axis),-1,1));
    double dip=GlowPhysics.HorizonDip(Host.Radius,local.magnitude)*Math.PI/180;
    return DiscGeometry.HorizonVisibility(half,altitude,dip);
   }
  }
   if(softEdge)return SampleVisibility(toSource,source.Radius,axis,u,v,spheres);
   if(discs.Count==1){double cx=Math.Sqrt(discs[0].X*discs[0].X+discs[0].Y*discs[0].Y);return 1-MoonMath.Overlap(half,discs[0].R,cx);}
  int visible=0;
  // Spiral of 96 points: the square-root radius spreads them evenly by area, and the golden angle
  // step avoids alignment.
  for(int i=0;i<96;i++){
   double r=half*Math.Sqrt((i+.5)/96);
   double th=i*2.399963229728653;
   double sx=r*Math.Cos(th),sy=r*Math.Sin(th);
   bool blocked=false;foreach(Disc d in discs){if((sx-d.X)*(sx-d.X)+(sy-d.Y)*(sy-d.Y)<=d.R*d.R){blocked=true;break;}}
   if(!blocked)visible++;
  }
  return visible/96.0;
 }
 /// <summary>
 /// Traces 192 rays spread over the source disc. A ray counts as blocked when any sphere is hit
 /// closer than the source itself.
 /// </summary>
 static double SampleVisibility(Vector3d source,double sourceRadius,Vector3d forward,Vector3d right,Vector3d up,List<Sphere> spheres){
  int visible=0;double half=sourceRadius/source.magnitude;
  for(int i=0;i<192;i++){
   double r=half*Math.Sqrt((i+.5)/192);
   double th=i*2.399963229728653;
   Vector3d dir=forward*Math.Sqrt(Math.Max(0,1-r*r))+right*(r*Math.Cos(th))+up*(r*Math.Sin(th));
   double targetHit=RaySphereMath.FirstHit(Vector3d.Dot(source,dir),source.sqrMagnitude,sourceRadius);
   bool blocked=false;
   foreach(Sphere s in spheres)if(RaySphereMath.FirstHit(Vector3d.Dot(s.Offset,dir),s.Offset.sqrMagnitude,s.Radius)<targetHit){blocked=true;break;}
   if(!blocked)visible++;
  }
  return visible/192.0;
 }
}
