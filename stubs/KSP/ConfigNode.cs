// Stand-in for KSP's ConfigNode (the .cfg text format), written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
	public class Value
	{
		public string name, value;
		public Value(string name, string value) { this.name = name; this.value = value; }
		public override string ToString() { return name + " = " + value; }
	}

	public string name;
	public readonly List<Value> values = new List<Value>();
	public readonly List<ConfigNode> nodes = new List<ConfigNode>();

	public ConfigNode() : this("") { }
	public ConfigNode(string name) { this.name = name ?? ""; }

	// As KSP does, line breaks and tabs inside a value are kept escaped so the file stays one value per line.
	static string Clean(string s)
	{
		return s == null ? "" : s.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
	}
	static string Text(object o)
	{
		return o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o == null ? "" : o.ToString();
	}

	public bool HasValue(string name) { return FindValue(name) != null; }
	public string GetValue(string name) { Value v = FindValue(name); return v == null ? null : v.value; }
	public string[] GetValues(string name)
	{
		List<string> list = new List<string>();
		foreach (Value v in values) if (v.name == name) list.Add(v.value);
		return list.ToArray();
	}
	Value FindValue(string name) { foreach (Value v in values) if (v.name == name) return v; return null; }

	public void AddValue(string name, string value) { values.Add(new Value(name, Clean(value))); }
	public void AddValue(string name, object value) { AddValue(name, Text(value)); }
	public bool SetValue(string name, string value, bool createIfNotFound = false)
	{
		Value v = FindValue(name);
		if (v != null) { v.value = Clean(value); return true; }
		if (!createIfNotFound) return false;
		AddValue(name, value);
		return true;
	}

	public ConfigNode GetNode(string name) { foreach (ConfigNode n in nodes) if (n.name == name) return n; return null; }
	public ConfigNode[] GetNodes(string name)
	{
		List<ConfigNode> list = new List<ConfigNode>();
		foreach (ConfigNode n in nodes) if (n.name == name) list.Add(n);
		return list.ToArray();
	}
	public ConfigNode AddNode(string name) { ConfigNode n = new ConfigNode(name); nodes.Add(n); return n; }
	public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
	public void RemoveNodes(string name) { nodes.RemoveAll(n => n.name == name); }

	public ConfigNode CreateCopy()
	{
		ConfigNode c = new ConfigNode(name);
		foreach (Value v in values) c.values.Add(new Value(v.name, v.value));
		foreach (ConfigNode n in nodes) c.nodes.Add(n.CreateCopy());
		return c;
	}

	// Reads a .cfg file: the returned root holds the file's top-level values and nodes; null if the file is missing.
	public static ConfigNode Load(string path)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
		return Parse(File.ReadAllText(path));
	}

	public static ConfigNode Parse(string text)
	{
		ConfigNode root = new ConfigNode("root");
		Stack<ConfigNode> open = new Stack<ConfigNode>();
		ConfigNode current = root;
		string pending = null;
		foreach (string raw in (text ?? "").Split('\n'))
		{
			string line = raw;
			int comment = line.IndexOf("//", StringComparison.Ordinal);
			if (comment >= 0) line = line.Substring(0, comment);
			int start = 0;
			while (start <= line.Length)
			{
				int brace = line.IndexOfAny(new[] { '{', '}' }, start);
				string part = (brace < 0 ? line.Substring(start) : line.Substring(start, brace - start)).Trim();
				if (part.Length > 0)
				{
					int eq = part.IndexOf('=');
					if (eq < 0) pending = part;
					else
					{
						string key = part.Substring(0, eq).Trim();
						if (key.Length > 0) current.values.Add(new Value(key, part.Substring(eq + 1).Trim()));
						pending = null;
					}
				}
				if (brace < 0) break;
				if (line[brace] == '{')
				{
					open.Push(current);
					current = current.AddNode(pending ?? "");
				}
				else if (open.Count > 0) current = open.Pop();
				pending = null;
				start = brace + 1;
			}
		}
		return root;
	}

	// Writes this node's contents (values, then child nodes) at the top level of the file, as KSP does.
	public bool Save(string path)
	{
		try { File.WriteAllText(path, Contents()); return true; }
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}

	string Contents()
	{
		StringBuilder sb = new StringBuilder();
		WriteContents(sb, 0);
		return sb.ToString();
	}

	void WriteContents(StringBuilder sb, int depth)
	{
		string tabs = new string('\t', depth);
		foreach (Value v in values) sb.Append(tabs).Append(v.name).Append(" = ").Append(v.value).Append('\n');
		foreach (ConfigNode n in nodes)
		{
			sb.Append(tabs).Append(n.name).Append('\n').Append(tabs).Append("{\n");
			n.WriteContents(sb, depth + 1);
			sb.Append(tabs).Append("}\n");
		}
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append(name).Append("\n{\n");
		WriteContents(sb, 1);
		return sb.Append("}\n").ToString();
	}
}
