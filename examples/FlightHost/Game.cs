// The host that plays KSP's part for MunGlow: it makes the game folder, builds a stock-like system,
// loads the scenes and passes on the player's typed commands. What the mod does is the mod's own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace FlightHost
{
	/// <summary>
	/// Start fills Root, the four bodies and the three cameras, and Execute reads them afterwards,
	/// so commands must only follow a finished Start.
	/// </summary>
	public sealed class Game
	{
		/// <summary>
		/// The simulated length of one frame: Frames adds it, times the warp rate, to universal
		/// time, and the "seconds" command divides by it, so 2.55 seconds becomes Ceiling(25.5) =
		/// 26 frames.
		/// </summary>
		public const float FrameSeconds = 0.1f;
		/// <summary>
		/// The spellings of the mods the host can install; Program maps --mods names onto these
		/// case-insensitively and prints them in its usage line.
		/// </summary>
		public static readonly string[] OptionalMods = { "EVE", "Scatterer", "TUFX", "ToolbarController" };

		public string Root { get; private set; }
		/// <summary>
		/// Set by BuildSystem; BuildFlightScene aims every camera at Mun and Altitude measures from
		/// Kerbin.
		/// </summary>
		public CelestialBody Sun, Kerbin, Mun, Minmus;
		/// <summary>
		/// Set by BuildFlightScene; Altitude moves FlightCameraMain's parent and ScaledCamera, and
		/// FindCamera falls back to FlightCameraMain.
		/// </summary>
		public Camera FlightCameraMain, ScaledCamera, GalaxyCamera;
		private readonly TextWriter output;

		public Game(TextWriter output) { this.output = output; }

		/// <summary>moment: night (the Mun up), day, or eclipse (the Mun in front of the Sun).</summary>
		public void Start(string gameFolder, string moment, IEnumerable<string> mods)
		{
			// With no folder given, a fresh one under the temp path is used, named with the first
			// 8 hex digits of a new GUID, so each such run starts from an empty game.
			Root = Path.GetFullPath(gameFolder ?? Path.Combine(Path.GetTempPath(), "munglow-game-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
			// Only files not already present are copied, so edits made in an existing game folder
			// survive later starts.
			CopyMissing(Path.Combine(AppContext.BaseDirectory, "GameData"), Path.Combine(Root, "GameData"));
			// Set before the mods load and before GameDatabase.Load, since BodyProfileStore builds
			// its GameData paths from this root.
			KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
			output.WriteLine("[HOST] game folder " + Root);
			// Each requested mod needs a DLL of its name beside the host; a missing one throws
			// before that mod's data is copied, while mods earlier in the list stay loaded and
			// installed.
			foreach (string mod in mods) {
				string dll = Path.Combine(AppContext.BaseDirectory, mod + ".dll");
				if (!File.Exists(dll)) throw new ArgumentException("no stand-in for the mod " + mod);
				Assembly.LoadFrom(dll);
				CopyMissing(Path.Combine(AppContext.BaseDirectory, "ModData", mod, "GameData"), Path.Combine(Root, "GameData"));
				output.WriteLine("[HOST] installed " + mod);
			}
			// MunGlow.dll is loaded last, after every requested mod's assembly.
			Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MunGlow.dll"));
			GameDatabase.Load(Root);
			// A null moment means night; BuildSystem rejects anything but night, day or eclipse.
			BuildSystem(moment ?? "night");
			// The main menu gets one frame before the flight objects are built and the flight
			// scene is loaded.
			HighLogic.LoadScene(GameScenes.MAINMENU);
			Frames(1);
			BuildFlightScene();
			HighLogic.LoadScene(GameScenes.FLIGHT);
		}

		/// <summary>
		/// Mirrors the tree under from into to, file by file, creating directories as needed and
		/// skipping any target that already exists; a missing source folder does nothing.
		/// </summary>
		private static void CopyMissing(string from, string to)
		{
			if (!Directory.Exists(from)) return;
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
				string target = Path.Combine(to, Path.GetRelativePath(from, file));
				if (File.Exists(target)) continue;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
		}

		/// <summary>
		/// Each frame first advances universal time by FrameSeconds times the warp rate and then
		/// runs the player loop, so at warp 50 one frame moves game time 5 seconds; a count of zero
		/// or less runs nothing.
		/// </summary>
		public void Frames(int count)
		{
			for (int i = 0; i < count; i++) {
				Planetarium.UniversalTime += FrameSeconds * TimeWarp.CurrentRate;
				PlayerLoop.RunFrame(FrameSeconds);
			}
		}

		// ---- the stock-like system --------------------------------------------------------------------

		private const double KerbinOrbit = 13599840256, MunOrbit = 12000000, MinmusOrbit = 47000000, VesselAltitude = 80;

		/// <summary>
		/// Places everything relative to the vessel at the origin: Kerbin's centre lies 600080 m
		/// straight down (radius plus VesselAltitude), and moment picks the Sun direction seen from
		/// there.
		/// </summary>
		private void BuildSystem(string moment)
		{
			Vector3d up = new Vector3d(0, 1, 0);
			Vector3d kerbin = -up * (600000 + VesselAltitude);
			// The Mun direction has positive y, so it stands above the vessel; night gives the Sun
			// a negative y, below the horizon, and day flips the Sun's x and y so it stands high.
			Vector3d sunDirection, munDirection = new Vector3d(0.5, 0.8, 0.3).normalized;
			switch (moment) {
				case "night": sunDirection = new Vector3d(-0.2, -0.9, -0.4).normalized; break;
				case "day": sunDirection = new Vector3d(0.2, 0.9, -0.4).normalized; break;
				// Solves |t·d − kerbin| = MunOrbit for the distance t along the Sun direction d
				// and takes the positive root, then aims the Mun at that point so it sits exactly
				// on the vessel's line of sight to the Sun. Here along = d·kerbin ≈ −484930 and c
				// ≈ 600080² − 12000000² ≈ −1.4364e14, so t ≈ −484930 + 11994790 ≈ 11.51 million
				// metres.
				case "eclipse":
					sunDirection = munDirection;
					double along = -Vector3d.Dot(-kerbin, munDirection), c = (-kerbin).sqrMagnitude - MunOrbit * MunOrbit;
					double fromVessel = along + Math.Sqrt(along * along - c);
					munDirection = (fromVessel * sunDirection - kerbin).normalized;
					break;
				default: throw new ArgumentException("moment is night, day or eclipse, not " + moment);
			}
			// The Sun sits KerbinOrbit from Kerbin along sunDirection, so from the vessel it
			// appears in very nearly that direction; as its own reference body it gets no orbit
			// and no PQS.
			Sun = Body("Sun", 261600000, kerbin + sunDirection * KerbinOrbit, new Color(1f, 0.95f, 0.8f), null, 0);
			Sun.isStar = true;
			Sun.hasSolidSurface = false;
			Sun.gravParameter = 1.1723328e18;
			Kerbin = Body("Kerbin", 600000, kerbin, new Color(0.25f, 0.4f, 0.55f), Sun, KerbinOrbit);
			Kerbin.isHomeWorld = true;
			Kerbin.atmosphere = true;
			Kerbin.atmosphereDepth = 70000;
			Kerbin.atmospherePressureSeaLevel = 101.325;
			Kerbin.atmosphereContainsOxygen = true;
			Kerbin.ocean = true;
			Kerbin.atmosphericAmbientColor = new Color(0.06f, 0.06f, 0.08f);
			Kerbin.gravParameter = 3.5316e12;
			Kerbin.rotationPeriod = 21549.425;
			Kerbin.solarDayLength = 21600;
			Mun = Body("Mun", 200000, kerbin + munDirection * MunOrbit, new Color(0.45f, 0.45f, 0.45f), Kerbin, MunOrbit);
			Mun.gravParameter = 6.5138398e10;
			Mun.rotationPeriod = 138984.38;
			Minmus = Body("Minmus", 60000, kerbin + new Vector3d(-0.6, 0.3, 0.7).normalized * MinmusOrbit, new Color(0.55f, 0.65f, 0.6f), Kerbin, MinmusOrbit);
			Minmus.gravParameter = 1.7658e9;
			Minmus.rotationPeriod = 40400;
			// A Planetarium that outlives scene loads points at this Sun; universal time starts at
			// 5000000 seconds and Frames advances it from there.
			GameObject planetarium = new GameObject("Planetarium");
			planetarium.AddComponent<Planetarium>().Sun = Sun;
			UnityEngine.Object.DontDestroyOnLoad(planetarium);
			Planetarium.UniversalTime = 5000000;
		}

		/// <summary>
		/// Makes each body twice: a local-space GameObject carrying the CelestialBody at position,
		/// and a scaled-space twin on layer 10 that the scaled camera draws. The twin is the unit
		/// sphere scaled by radius / ScaledSpace.ScaleFactor and painted one flat colour.
		/// </summary>
		private CelestialBody Body(string name, double radius, Vector3d position, Color colour, CelestialBody parent, double orbit)
		{
			GameObject go = new GameObject(name);
			go.transform.position = position;
			CelestialBody body = go.AddComponent<CelestialBody>();
			body.bodyName = name;
			body.Radius = radius;
			// The index is the count before adding, so creation order gives Sun 0, Kerbin 1, Mun
			// 2, Minmus 3.
			body.flightGlobalsIndex = FlightGlobals.Bodies.Count;
			body.referenceBody = parent ?? body;
			// Only bodies with a parent get an Orbit, with just its semi-major axis set, and a
			// PQS.
			if (parent != null) {
				body.orbit = new Orbit { semiMajorAxis = orbit };
				body.pqsController = go.AddComponent<PQS>();
			}
			GameObject scaled = new GameObject(name);
			scaled.layer = 10;
			scaled.transform.position = ScaledSpace.LocalToScaledSpace(position);
			scaled.transform.localScale = Vector3.one * (float)(radius / ScaledSpace.ScaleFactor);
			scaled.AddComponent<MeshFilter>().sharedMesh = Sphere(name);
			Texture2D texture = new Texture2D(32, 16) { name = name + "_surface" };
			Color[] pixels = new Color[32 * 16];
			for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
			texture.SetPixels(pixels);
			texture.Apply();
			// The star takes an emissive shader and the others the rim-aerial scaled-planet one;
			// Shader.Register is used when Find returns null.
			string shader = parent == null ? "Emissive/Diffuse" : "Terrain/Scaled Planet (RimAerial)";
			Material material = new Material(Shader.Find(shader) ?? Shader.Register(shader, "_MainTex", "_Color"));
			material.name = name + " scaled";
			material.mainTexture = texture;
			scaled.AddComponent<MeshRenderer>().sharedMaterial = material;
			body.scaledBody = scaled;
			UnityEngine.Object.DontDestroyOnLoad(go);
			UnityEngine.Object.DontDestroyOnLoad(scaled);
			FlightGlobals.Bodies.Add(body);
			return body;
		}

		/// <summary>
		/// Builds a unit UV sphere of 13 rows by 25 columns, 325 vertices, with the seam column
		/// doubled so u reaches 1; each of the 12 × 24 quads adds two triangles, 576 in all. The
		/// normals equal the positions because the radius is 1.
		/// </summary>
		private static Mesh Sphere(string name)
		{
			const int rings = 12, segments = 24;
			List<Vector3> vertices = new List<Vector3>();
			List<Vector2> uv = new List<Vector2>();
			List<int> triangles = new List<int>();
			for (int r = 0; r <= rings; r++) {
				float theta = Mathf.PI * r / rings;
				for (int s = 0; s <= segments; s++) {
					float phi = 2f * Mathf.PI * s / segments;
					vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)));
					uv.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
					if (r < rings && s < segments) {
						// a is the quad's corner in row r and b the one straight below it in row r
						// + 1; rows are segments + 1 vertices wide.
						int a = r * (segments + 1) + s, b = a + segments + 1;
						triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
					}
				}
			}
			Mesh mesh = new Mesh { name = name + " sphere" };
			mesh.vertices = vertices.ToArray();
			mesh.normals = vertices.ToArray();
			mesh.uv = uv.ToArray();
			mesh.triangles = triangles.ToArray();
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>The vessel, the flight, scaled-space and galaxy cameras and the toolbar, as the flight scene has them.</summary>
		private void BuildFlightScene()
		{
			// The vessel stays at the origin, so the Mun's position is also its direction from the
			// vessel, and every camera is turned to face it.
			Vector3d munFromVessel = Mun.position;
			Quaternion look = Quaternion.LookRotation(((Vector3)munFromVessel).normalized, Vector3.up);
			GameObject vessel = new GameObject("Untitled Space Craft");
			FlightGlobals.ActiveVessel = vessel.AddComponent<Vessel>();
			FlightGlobals.ActiveVessel.mainBody = Kerbin;
			UnityEngine.Object.DontDestroyOnLoad(vessel);

			GameObject flight = new GameObject("FlightCamera");
			flight.transform.rotation = look;
			FlightCamera flightCamera = flight.AddComponent<FlightCamera>();
			// Culling layers and depths: main draws 0, 15, 16 and 17 at depth 0; far draws 0 and
			// 15 at −1; scaled draws 9 and 10, where the body twins sit, at −2; galaxy draws 18 at
			// −3. Lower depth renders first, so the sky lies under scaled space and scaled space
			// under the local scene.
			FlightCameraMain = AddCamera("Camera 00", flight.transform, look, 0, 1 | 1 << 15 | 1 << 16 | 1 << 17);
			FlightCameraMain.nearClipPlane = 0.2f;
			FlightCameraMain.farClipPlane = 750000f;
			Camera far = AddCamera("Camera 01", flight.transform, look, -1, 1 | 1 << 15);
			flightCamera.mainCamera = FlightCameraMain;
			flightCamera.cameras = new[] { FlightCameraMain, far };
			UnityEngine.Object.DontDestroyOnLoad(flight);

			ScaledCamera = AddCamera("Camera ScaledSpace", null, look, -2, 1 << 9 | 1 << 10);
			// The scaled-space point of the origin, which is the vessel's place; Altitude keeps
			// the two together.
			ScaledCamera.transform.position = ScaledSpace.LocalToScaledSpace(Vector3d.zero);
			GalaxyCamera = AddCamera("GalaxyCamera", null, look, -3, 1 << 18);
			GalaxyCamera.gameObject.AddComponent<GalaxyCameraControl>();

			// Six quads on layer 18 form a cube of half-size 1. Face f lies on axis f / 2, on the
			// positive side for even f, and along and across span its square: YP has normal up,
			// across right and along = right × up = forward, giving corners (−1,1,−1), (−1,1,1),
			// (1,1,−1), (1,1,1).
			GameObject cube = new GameObject("GalaxyCubeControl");
			cube.AddComponent<GalaxyCubeControl>();
			string[] faces = { "XP", "XN", "YP", "YN", "ZP", "ZN" };
			Shader sky = Shader.Find("Unlit/Texture") ?? Shader.Register("Unlit/Texture", "_MainTex", "_Color");
			for (int f = 0; f < faces.Length; f++) {
				GameObject quad = new GameObject("GalaxyCube" + faces[f]);
				quad.layer = 18;
				quad.transform.SetParent(cube.transform, false);
				Vector3 normal = new[] { Vector3.right, Vector3.up, Vector3.forward }[f / 2] * (f % 2 == 0 ? 1f : -1f);
				Vector3 across = f / 2 == 1 ? Vector3.right : Vector3.up, along = Vector3.Cross(across, normal);
				Vector3[] corners = { normal - along - across, normal + along - across, normal - along + across, normal + along + across };
				Mesh mesh = new Mesh { name = "galaxy " + faces[f] };
				mesh.vertices = corners;
				mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
				// Corners 0 to 3 run (−along,−across), (+along,−across), (−along,+across),
				// (+along,+across), matching the UVs, so the triangles 0-2-1 and 1-2-3 cover the
				// square.
				mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
				quad.AddComponent<MeshFilter>().sharedMesh = mesh;
				quad.AddComponent<MeshRenderer>().sharedMaterial = new Material(sky) { name = "Galaxy " + faces[f], mainTexture = MilkyWay(faces[f], corners) };
			}
			UnityEngine.Object.DontDestroyOnLoad(cube);

			GameObject launcher = new GameObject("ApplicationLauncher");
			launcher.AddComponent<ApplicationLauncher>();
			UnityEngine.Object.DontDestroyOnLoad(launcher);
		}

		/// <summary>The turn of the installed skybox: the reference map's x, y and pole lie along SkyTurn * right, forward and up.</summary>
		public static readonly Quaternion SkyTurn = Quaternion.AngleAxis(50f, new Vector3(0.3f, 0.8f, -0.5f));

		/// <summary>A face of the skybox: the Milky Way reference map (log luminance, equirectangular) seen through SkyTurn, nearest texel.</summary>
		private static Texture2D MilkyWay(string face, Vector3[] corners)
		{
			// Reads the map file on every call, once per face. Its width and height are the int32
			// values at bytes 4 and 8, and its samples are float32 values from byte 12, row after
			// row, each the natural log of a luminance.
			const int size = 64;
			byte[] map = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "GameData", "MunGlow", "Sky", "munglow_mw_ref.bin"));
			int w = BitConverter.ToInt32(map, 4), h = BitConverter.ToInt32(map, 8);
			Vector3 x = SkyTurn * Vector3.right, y = SkyTurn * Vector3.forward, pole = SkyTurn * Vector3.up;
			Color[] pixels = new Color[size * size];
			for (int row = 0; row < size; row++)
				for (int column = 0; column < size; column++) {
					// At texel centres, u and v run from 0.5/64 to 63.5/64, and the view direction
					// is the bilinear mix of the face's four corners, normalized.
					float u = (column + 0.5f) / size, v = (row + 0.5f) / size;
					Vector3 d = Vector3.Lerp(Vector3.Lerp(corners[0], corners[1], u), Vector3.Lerp(corners[2], corners[3], u), v).normalized;
					// Azimuth is measured in the turned sky frame from x toward y, and altitude
					// from its equator toward pole, both in degrees.
					double azimuth = Math.Atan2(Vector3.Dot(d, y), Vector3.Dot(d, x)) * 180.0 / Math.PI, altitude = Math.Asin(Mathf.Clamp(Vector3.Dot(d, pole), -1f, 1f)) * 180.0 / Math.PI;
					// Azimuth 180° maps to column 0, and columns run against azimuth, wrapped to
					// 0..w−1, so azimuth 90° gives 0.25·w. Altitude +90° is row 0, and −90° is
					// clamped to h − 1.
					int mx = (int)(((180.0 - azimuth) % 360.0 + 360.0) % 360.0 / 360.0 * w) % w, my = Math.Min(h - 1, (int)((90.0 - altitude) / 180.0 * h));
					// Exponentiates the stored log, halves it and gamma-encodes with 1/2.2; a
					// stored 0 gives 0.5^(1/2.2) ≈ 0.73.
					float grey = Mathf.Pow(Mathf.Exp(BitConverter.ToSingle(map, 12 + 4 * (mx + my * w))) / 2f, 1f / 2.2f); // the brightest, e^0.7, is about white
					pixels[column + row * size] = new Color(grey, grey, grey, 1f);
				}
			Texture2D texture = new Texture2D(size, size) { name = "galaxy_" + face };
			texture.SetPixels(pixels);
			texture.Apply();
			return texture;
		}

		/// <summary>
		/// Parents without keeping the world position, then sets the world rotation, so the camera
		/// faces look whatever its parent's turn. Every camera gets a 60° field of view and
		/// outlives scene loads.
		/// </summary>
		private static Camera AddCamera(string name, Transform parent, Quaternion look, float depth, int mask)
		{
			GameObject go = new GameObject(name);
			if (parent != null) go.transform.SetParent(parent, false);
			go.transform.rotation = look;
			Camera camera = go.AddComponent<Camera>();
			camera.depth = depth;
			camera.cullingMask = mask;
			camera.fieldOfView = 60f;
			UnityEngine.Object.DontDestroyOnLoad(go);
			return camera;
		}

		// ---- the player's commands ----------------------------------------------------------------------

		/// <summary>Runs one typed command; false when the player quits.</summary>
		public bool Execute(string line)
		{
			// Blank lines and lines starting with # are skipped without an echo and keep the input
			// loop going.
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#")) return true;
			output.WriteLine("> " + line);
			// The verb is the first space-separated word, lower-cased so commands ignore case;
			// rest is everything after it, trimmed.
			string verb = line.Split(' ')[0].ToLowerInvariant(), rest = line.Substring(verb.Length).Trim();
			switch (verb) {
				// Numbers parse with the invariant culture, so '.' is the decimal point. "seconds"
				// counts simulated frames, not game time: at warp 10, "seconds 1" runs 10 frames
				// and moves universal time 10 s.
				case "frames": Frames(rest.Length == 0 ? 1 : int.Parse(rest, CultureInfo.InvariantCulture)); break;
				case "seconds": Frames((int)Math.Ceiling(double.Parse(rest, CultureInfo.InvariantCulture) / FrameSeconds)); break;
				case "key": Key(rest); break;
				case "click": GuiRecorder.Click(rest); Frames(1); break;
				case "set":
					// The last '=' splits the pair, so control text may contain '=' but the value
					// may not: "set a=b = 3" sets control "a=b" to "3".
					int eq = rest.LastIndexOf('=');
					if (eq < 0) { output.WriteLine("[HOST] set <control text> = <value>"); break; }
					GuiRecorder.Set(rest.Substring(0, eq).Trim(), rest.Substring(eq + 1).Trim());
					Frames(1);
					break;
				case "toolbar": Toolbar(); break;
				case "warp":
					TimeWarp.CurrentRate = float.Parse(rest, CultureInfo.InvariantCulture);
					// Above 4, timeScale stays 1 while Frames still scales each universal-time
					// step by the full rate.
					Time.timeScale = TimeWarp.CurrentRate <= 4f ? TimeWarp.CurrentRate : 1f; // physical warp up to 4, on rails above
					break;
				case "altitude": Altitude(double.Parse(rest, CultureInfo.InvariantCulture)); break;
				case "mouse":
					string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					Input.mousePosition = new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0f);
					Frames(1);
					break;
				case "window": output.WriteLine(GuiRecorder.Describe()); break;
				// An empty name asks for the flight camera; any other name is matched
				// case-insensitively.
				case "frame": output.WriteLine(FindCamera(rest)?.DescribeLastFrame() ?? "[HOST] no camera named " + rest); break;
				case "locks": output.WriteLine("[HOST] input locks: " + string.Join(", ", InputLockManager.lockStack.Keys)); break;
				// Returning false ends Program's input loop after the main menu has had one frame.
				case "quit": HighLogic.LoadScene(GameScenes.MAINMENU); Frames(1); return false;
				default: output.WriteLine("[HOST] unknown command: " + verb + " (frames, seconds, key, click, set, toolbar, warp, altitude, mouse, window, frame, locks, quit)"); break;
			}
			// GuiRecorder collects control texts that no click or set matched; they are printed
			// once here and cleared, so the next command starts with an empty list.
			foreach (string miss in GuiRecorder.Unmatched) output.WriteLine("[HOST] no control matched: " + miss);
			GuiRecorder.Unmatched.Clear();
			return true;
		}

		/// <summary>Puts the vessel and the flight camera that many metres above Kerbin, the scaled-space camera with them.</summary>
		private void Altitude(double metres)
		{
			// Goes straight up from Kerbin's centre by radius plus metres, so "altitude 70000"
			// puts the vessel 670000 m from the centre. The camera rig moves through
			// FlightCameraMain's parent, the FlightCamera object.
			Vector3 place = Kerbin.position + new Vector3d(0, 1, 0) * (Kerbin.Radius + metres);
			FlightGlobals.ActiveVessel.transform.position = place;
			FlightCameraMain.transform.parent.position = place;
			ScaledCamera.transform.position = ScaledSpace.LocalToScaledSpace(place);
		}

		/// <summary>
		/// Each '+'-separated name is a KeyCode name in any case, with "Alt" meaning LeftAlt, so
		/// "alt+m" holds LeftAlt and M. All keys are pressed together for exactly one frame and
		/// released after it; an unknown name throws from Enum.Parse before any key is pressed.
		/// </summary>
		private void Key(string chord)
		{
			List<KeyCode> keys = new List<KeyCode>();
			foreach (string part in chord.Split('+')) {
				string name = part.Trim();
				keys.Add(name.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? KeyCode.LeftAlt : (KeyCode)Enum.Parse(typeof(KeyCode), name, true));
			}
			foreach (KeyCode key in keys) Input.Press(key);
			Frames(1);
			foreach (KeyCode key in keys) Input.Release(key);
		}

		private void Toolbar()
		{
			// Clicks only the first launcher button, runs one frame and returns; the message is
			// reached only when there are no buttons.
			foreach (ApplicationLauncherButton button in ApplicationLauncher.Instance.Buttons) { button.Click(); Frames(1); return; }
			output.WriteLine("[HOST] the toolbar has no button");
		}

		private Camera FindCamera(string name)
		{
			// Prefers the main camera of FlightCamera.fetch when one exists, else the camera built
			// here. A named camera is the first case-insensitive match among all cameras, or null.
			if (name.Length == 0) return FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : FlightCameraMain;
			foreach (Camera camera in UnityEngine.Object.FindObjectsOfType<Camera>())
				if (string.Equals(camera.name, name, StringComparison.OrdinalIgnoreCase)) return camera;
			return null;
		}
	}
}
