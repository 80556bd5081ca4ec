// Stand-in for KSP's flight camera, sky, view state, input locks and game events, written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

public class FlightCamera : MonoBehaviour
{
	public static FlightCamera fetch { get; private set; }
	public Camera mainCamera;
	public Camera[] cameras = new Camera[0];

	private void Awake() { fetch = this; }
}

public class GalaxyCameraControl : MonoBehaviour
{
	public static GalaxyCameraControl Instance { get; private set; }

	private void Awake() { Instance = this; }
}

public class GalaxyCubeControl : MonoBehaviour
{
	public static GalaxyCubeControl Instance { get; private set; }
	public Color maxGalaxyColor = new Color(0.3f, 0.3f, 0.3f, 1f);
	public Color minGalaxyColor = new Color(0f, 0f, 0f, 1f);
	// 0 shows the galaxy at maxGalaxyColor, 1 fades it to minGalaxyColor (daylight in the air).
	private float totalFade;

	private void Awake() { Instance = this; }

	private void LateUpdate()
	{
		totalFade = 0f;
		CelestialBody body = FlightGlobals.currentMainBody;
		CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
		Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
		if (body == null || sun == null || cam == null || !body.atmosphere || body.atmospherePressureSeaLevel <= 0.0) return;
		Vector3d eye = cam.transform.position;
		Vector3d up = (eye - body.position).normalized;
		double sunSine = Vector3d.Dot(up, (sun.position - eye).normalized);
		double daylight = Math.Min(1.0, Math.Max(0.0, (sunSine + 0.1) / 0.2));
		double air = FlightGlobals.getStaticPressure(FlightGlobals.getAltitudeAtPos(eye, body), body) / body.atmospherePressureSeaLevel;
		totalFade = (float)(daylight * Math.Min(1.0, Math.Sqrt(Math.Max(0.0, air))));
	}
}

public static class MapView
{
	/// <summary>
	/// It has no setter, so it is always false here; in KSP it is true while the map view is open.
	/// </summary>
	public static bool MapIsEnabled { get; }
}

public static class TimeWarp
{
	public static float CurrentRate { get; set; } = 1f;
}

[Flags]
public enum ControlTypes : ulong
{
	None = 0UL,
	All = ulong.MaxValue
}

public static class InputLockManager
{
	/// <summary>The locks in force, by id (readable by the host).</summary>
	public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

	public static ControlTypes SetControlLock(ControlTypes locks, string lockID)
	{
		lockStack[lockID] = locks;
		return locks;
	}

	public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public static class GameEvents
{
	public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
	public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
	public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
}

public class EventVoid
{
	public delegate void OnEvent();
	private readonly List<OnEvent> handlers = new List<OnEvent>();
	private readonly string eventName;

	public EventVoid(string eventName) { this.eventName = eventName; }
	public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
	public void Remove(OnEvent evt) { handlers.Remove(evt); }

	public void Fire()
	{
		foreach (OnEvent handler in handlers.ToArray()) {
			try { handler(); } catch (Exception e) { EventLog.Failed(eventName, handler, e); }
		}
	}
}

public class EventData<T>
{
	public delegate void OnEvent(T data);
	private readonly List<OnEvent> handlers = new List<OnEvent>();
	private readonly string eventName;

	public EventData(string eventName) { this.eventName = eventName; }
	public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
	public void Remove(OnEvent evt) { handlers.Remove(evt); }

	public void Fire(T data)
	{
		foreach (OnEvent handler in handlers.ToArray()) {
			try { handler(data); } catch (Exception e) { EventLog.Failed(eventName, handler, e); }
		}
	}
}

internal static class EventLog
{
	internal static void Failed(string eventName, Delegate handler, Exception e)
	{
		Debug.LogError("Exception handling event " + eventName + " in class " + handler.Method.DeclaringType.Name + ": " + e);
	}
}
