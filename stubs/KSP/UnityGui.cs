// Stand-in for Unity's immediate-mode GUI (UnityEngine IMGUI), written for MunGlow's host; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft, MiddleRight = 5 }
	public enum FontStyle { Normal, Bold }

	public class GUIStyle
	{
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public bool richText = true, wordWrap;
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			fontStyle = other.fontStyle; alignment = other.alignment;
			richText = other.richText; wordWrap = other.wordWrap;
		}
	}

	public class GUISkin
	{
		public GUIStyle label = new GUIStyle();
	}

	public class GUIContent
	{
		public string text = "", tooltip = "";
		public GUIContent(string text) { this.text = text; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
	}

	public sealed class GUILayoutOption
	{
		internal readonly string kind; internal readonly float value;
		internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
	}

	/// <summary>One control drawn in an OnGUI pass, as the host sees it.</summary>
	public class GuiControl
	{
		public string Kind, Text, Label, Value, Window, Tooltip;
		public string[] Options;
		public bool Enabled;
	}

	/// <summary>Records what each OnGUI pass draws and applies the host's queued input in the next pass.</summary>
	public static class GuiRecorder
	{
		sealed class Pending { public bool Click, Exact; public string Text, Value; public int Passes; }
		static readonly List<Pending> pending = new List<Pending>();
		static List<GuiControl> drawn;
		static string window, label;
		public static IReadOnlyList<GuiControl> LastPass { get; private set; } = new GuiControl[0];
		public static readonly List<string> Unmatched = new List<string>();

		public static void Click(string text) { pending.Add(new Pending { Click = true, Text = text }); }
		public static void Set(string text, string value) { pending.Add(new Pending { Text = text, Value = value }); }

		public static void BeginPass()
		{
			drawn = new List<GuiControl>(); window = label = null;
			GUI.enabled = true; GUI.changed = false; GUI.color = Color.white;
			// A prefix match is allowed only when the last pass showed no exact target.
			foreach (var p in pending)
			{
				p.Exact = false;
				foreach (var c in LastPass) if (Accepts(p, c, false, out _)) { p.Exact = true; break; }
			}
		}

		public static void EndPass()
		{
			LastPass = drawn ?? new List<GuiControl>(); drawn = null;
			for (int i = 0; i < pending.Count; i++)
				if (++pending[i].Passes >= 2) { Unmatched.Add(Show(pending[i])); pending.RemoveAt(i--); }
		}

		public static string Describe()
		{
			var sb = new StringBuilder();
			foreach (var c in LastPass)
			{
				if (c.Window != null) sb.Append("  ");
				sb.Append('[').Append(c.Kind).Append("] ");
				sb.Append(Flat(c.Kind == "Slider" || c.Kind == "TextField" ? c.Label
					: c.Options != null ? string.Join("|", c.Options) : c.Text));
				if (c.Value != null) sb.Append(" = ").Append(Flat(c.Value));
				if (!string.IsNullOrEmpty(c.Tooltip)) sb.Append("  (tip: ").Append(Flat(c.Tooltip)).Append(')');
				if (!c.Enabled) sb.Append("  (disabled)");
				sb.Append('\n');
			}
			return sb.ToString();
		}

		static string Flat(string s) { return s == null ? "" : s.Replace("\r", "").Replace('\n', ' '); }
		static string Show(Pending p) { return p.Click ? "Click \"" + p.Text + "\"" : "Set \"" + p.Text + "\" = \"" + p.Value + "\""; }
		static bool Eq(string shown, string wanted, bool prefix)
		{
			return shown != null && wanted != null && (prefix ? shown.StartsWith(wanted, StringComparison.Ordinal) : shown == wanted);
		}
		static bool Number(string s) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _); }

		static bool Accepts(Pending p, GuiControl c, bool prefix, out int option)
		{
			option = -1;
			switch (c.Kind)
			{
			case "Button": return p.Click && Eq(c.Text, p.Text, prefix);
			case "Toggle": return Eq(c.Text, p.Text, prefix) && (p.Click || bool.TryParse(p.Value, out _));
			case "Slider": return !p.Click && Eq(c.Label, p.Text, prefix) && Number(p.Value);
			case "TextField": return !p.Click && Eq(c.Label, p.Text, prefix) && p.Value != null;
			case "Grid": case "Toolbar":
				if (!p.Click && Eq(c.Label, p.Text, prefix)) option = Array.IndexOf(c.Options, p.Value);
				for (int i = 0; option < 0 && i < c.Options.Length; i++) if (Eq(c.Options[i], p.Text, prefix)) option = i;
				return option >= 0;
			}
			return false;
		}

		static GuiControl Record(string kind, string text, string tooltip, string[] options = null)
		{
			var c = new GuiControl { Kind = kind, Text = text, Tooltip = string.IsNullOrEmpty(tooltip) ? null : tooltip,
				Label = label, Window = window, Options = options, Enabled = GUI.enabled };
			if (drawn != null) drawn.Add(c);
			return c;
		}

		// The first queued action this control accepts, removed from the queue (null if none).
		static Pending Take(GuiControl c, out int option)
		{
			option = -1;
			if (!c.Enabled) return null;
			foreach (var p in pending)
				if (Accepts(p, c, false, out option) || (!p.Exact && Accepts(p, c, true, out option)))
				{ pending.Remove(p); GUI.changed = true; return p; }
			return null;
		}

		internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
		{
			Record("Window", title, null);
			string outerWindow = window, outerLabel = label;
			window = title; label = null;
			try { func(id); } finally { window = outerWindow; label = outerLabel; }
			return rect;
		}

		internal static void Label(GUIContent content)
		{
			string text = content == null ? "" : content.text;
			Record("Label", text, content?.tooltip);
			// Value read-outs (plain numbers) are not what a slider is named by.
			if (!string.IsNullOrWhiteSpace(text) && !Number(text)) label = text;
		}

		internal static bool Button(GUIContent content)
		{
			return Take(Record("Button", content?.text, content?.tooltip), out _) != null;
		}

		internal static bool Toggle(bool value, GUIContent content)
		{
			var c = Record("Toggle", content?.text, content?.tooltip);
			var p = Take(c, out _);
			if (p != null) value = p.Click ? !value : bool.Parse(p.Value);
			c.Value = value.ToString();
			return value;
		}

		internal static float Slider(float value, float left, float right)
		{
			var c = Record("Slider", null, null);
			var p = Take(c, out _);
			if (p != null) value = float.Parse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
			value = Math.Clamp(value, Math.Min(left, right), Math.Max(left, right));
			c.Value = value.ToString(CultureInfo.InvariantCulture);
			return value;
		}

		internal static string TextField(string text)
		{
			var c = Record("TextField", null, null);
			var p = Take(c, out _);
			if (p != null) text = p.Value;
			c.Value = text;
			return text;
		}

		internal static int Choice(string kind, int selected, string[] texts)
		{
			var c = Record(kind, null, null, texts ?? new string[0]);
			int option;
			if (Take(c, out option) != null) selected = option;
			c.Value = selected.ToString(CultureInfo.InvariantCulture);
			return selected;
		}

		internal static void Texture(Texture image)
		{
			Color k = GUI.color;
			Record("Texture", image == null ? null : image.name, null).Value = string.Format(CultureInfo.InvariantCulture,
				"RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", k.r, k.g, k.b, k.a);
		}
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);
		public static GUISkin skin { get; } = new GUISkin();
		public static Color color { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }

		/// <summary>
		/// The rect is returned unchanged, so windows never move or resize here; Unity returns the
		/// rect after dragging and layout.
		/// </summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return GuiRecorder.Window(id, clientRect, func, text); }
		/// <summary>
		/// Does nothing here; in Unity it lets a drag on the given area move the window.
		/// </summary>
		public static void DragWindow(Rect position) { }
		/// <summary>
		/// The position is ignored: a click reaches the button only through queued host input
		/// matched on its text, not through the mouse as in Unity.
		/// </summary>
		public static bool Button(Rect position, GUIContent content) { return GuiRecorder.Button(content); }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return GuiRecorder.Slider(value, leftValue, rightValue); }
		public static void DrawTexture(Rect position, Texture image) { GuiRecorder.Texture(image); }
	}

	public static class GUILayout
	{
		/// <summary>
		/// The style and layout options are ignored; only the text is recorded.
		/// </summary>
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.Label(new GUIContent(text)); }
		public static bool Button(string text, params GUILayoutOption[] options) { return GuiRecorder.Button(new GUIContent(text)); }
		public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GuiRecorder.Button(content); }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GuiRecorder.Toggle(value, new GUIContent(text)); }
		public static string TextField(string text, params GUILayoutOption[] options) { return GuiRecorder.TextField(text); }
		/// <summary>
		/// xCount is ignored, since nothing is laid out in a grid here.
		/// </summary>
		public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { return GuiRecorder.Choice("Grid", selected, texts); }
		public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { return GuiRecorder.Choice("Toolbar", selected, texts); }

		/// <summary>
		/// Layout groups do nothing here; no control gets a position.
		/// </summary>
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		/// <summary>
		/// Returns the scroll position unchanged; in Unity it gives the new position after the user
		/// scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
		public static void Space(float pixels) { }

		public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
		public static GUILayoutOption MinHeight(float height) { return new GUILayoutOption("MinHeight", height); }
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand ? 1f : 0f); }
	}

	public static class GUILayoutUtility
	{
		public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
		{
			// Only Width and Height options are read, and the rect always sits at the origin;
			// Unity places it within the current layout group.
			foreach (var o in options) { if (o.kind == "Width") width = o.value; else if (o.kind == "Height") height = o.value; }
			return new Rect(0f, 0f, width, height);
		}
	}
}
