// Stand-in for the Unity engine, Unity UI and TextMeshPro: the members that the plug-in and the other
// stand-ins call, doing the plain work on data. No rendering, physics, input or editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using N = System.Numerics;

namespace UnityEngine
{
  public class Object
  {
    static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    internal bool destroyed;
    public virtual string name { get; set; }

    /// <summary>
    /// A destroyed object equals null and is false, as in the engine.
    /// </summary>
    public static bool operator ==(Object a, Object b) { bool none = !a, other = !b; return none || other ? none && other : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) { return !(a == b); }
    public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
    public override bool Equals(object o) { return ReferenceEquals(this, o); }
    public override int GetHashCode() { return base.GetHashCode(); }

    /// <summary>
    /// Unity's Destroy waits until the end of the frame; this stub destroys at once, as
    /// DestroyImmediate does.
    /// </summary>
    public static void Destroy(Object o) { DestroyImmediate(o); }
    public static void DestroyImmediate(Object o)
    {
      if (!o) return;
      if (o is GameObject go) go.Kill();
      else if (o is Component c && !(c is Transform)) c.gameObject.Remove(c);
      else o.destroyed = true;
    }

    public static T[] FindObjectsOfType<T>() where T : Object
    {
      return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object { return Copy(original, null, null, Quaternion.identity); }
    public static T Instantiate<T>(T original, Transform parent) where T : Object { return Copy(original, parent, null, Quaternion.identity); }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Copy(original, null, position, rotation); }

    /// <summary>
    /// Copies a GameObject tree, or any other object, with its fields. Fields that point into the
    /// copied tree are pointed at the copies; arrays, lists and [Serializable] classes are copied;
    /// other objects are shared. A script's fields that are neither public nor [SerializeField]
    /// are not copied, as in the engine. A copy that is active in the hierarchy gets Awake.
    /// </summary>
    static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
    {
      var map = new Dictionary<object, object>();
      // Unity copies a component's whole GameObject and returns the matching component; this stub
      // clones only the component object and leaves it on the original's GameObject.
      if (!(original is GameObject source))
      {
        var copy = (Object)Clone.Invoke(original, null); map[original] = copy;
        Fix(copy, map, typeof(Object)); copy.name = original.name + "(Clone)";
        return (T)copy;
      }
      var root = Tree(source, parent, map); root.name = source.name + "(Clone)";
      foreach (var component in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList()) Fix(component, map, typeof(Component));
      // The rotation is set as local rotation. This equals Unity's world rotation only because
      // these overloads always give a null parent.
      if (position.HasValue) { root.transform.position = position.Value; root.transform.localRotation = rotation; }
      root.Activate();
      return (T)(object)root;
    }

    static GameObject Tree(GameObject source, Transform parent, Dictionary<object, object> map)
    {
      var copy = new GameObject(source.name) { layer = source.layer, active = source.active };
      copy.components.Clear(); map[source] = copy;
      foreach (var c in source.components)
      {
        var k = (Component)Clone.Invoke(c, null); k.gameObject = copy; k.awake = false; map[c] = k; copy.components.Add(k);
        if (k is MonoBehaviour) Unserialized(k);
        if (k is Transform t) { t.children = new List<Transform>(); t.parentTransform = parent; copy.transform = t; }
      }
      if (parent) parent.children.Add(copy.transform);
      foreach (var child in source.transform.children) Tree(child.gameObject, copy.transform, map);
      return copy;
    }

    /// <summary>
    /// Gives the copy's unserialized fields the values that its constructor gives them.
    /// </summary>
    static void Unserialized(Component copy)
    {
      var fresh = Activator.CreateInstance(copy.GetType(), true);
      for (var type = copy.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          if (!field.IsDefined(typeof(SerializeField), false)) field.SetValue(copy, field.GetValue(fresh));
    }

    static void Fix(object target, Dictionary<object, object> map, Type stop)
    {
      for (var type = target.GetType(); type != stop && type != null; type = type.BaseType)
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          field.SetValue(target, Map(field.GetValue(target), map));
    }

    static object Map(object value, Dictionary<object, object> map)
    {
      if (value == null || value is string || value.GetType().IsValueType) return value;
      if (map.TryGetValue(value, out var mapped)) return mapped;
      if (value is Object) return value;
      var type = value.GetType();
      if (value is Array array)
      {
        var copy = (Array)array.Clone(); map[value] = copy;
        if (!type.GetElementType().IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
        return copy;
      }
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
      {
        var copy = (IList)Activator.CreateInstance(type); map[value] = copy;
        foreach (var item in (IList)value) copy.Add(Map(item, map));
        return copy;
      }
      if (!type.IsDefined(typeof(SerializableAttribute), false) || (type.Namespace ?? "").StartsWith("System")) return value;
      var clone = Clone.Invoke(value, null); map[value] = clone; Fix(clone, map, typeof(object));
      return clone;
    }

    internal static void Send(object target, string message)
    {
      try { target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null); }
      catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
  }

  public sealed class GameObject : Object
  {
    internal static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;
    public int layer;
    public Transform transform { get; internal set; }

    /// <summary>
    /// With typeof(RectTransform) among the types, the transform is a RectTransform.
    /// </summary>
    public GameObject(string name, params Type[] types)
    {
      this.name = name; All.Add(this);
      transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
      transform.gameObject = this; transform.awake = true; components.Add(transform);
      foreach (var type in types) if (type != typeof(RectTransform)) AddComponent(type);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) { active = value; Activate(); }

    /// <summary>
    /// Sends Awake to every component not yet awake once it is active in the hierarchy.
    /// </summary>
    internal void Activate()
    {
      if (!activeInHierarchy) return;
      foreach (var c in components.ToArray()) if (!c.awake && c) { c.awake = true; Send(c, "Awake"); }
      foreach (var child in transform.children.ToArray()) child.gameObject.Activate();
    }

    public Component AddComponent(Type type)
    {
      var c = (Component)Activator.CreateInstance(type); c.gameObject = this; components.Add(c);
      if (activeInHierarchy) { c.awake = true; Send(c, "Awake"); }
      return c;
    }
    public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

    internal void Remove(Component c)
    {
      components.Remove(c); c.destroyed = true;
      if (c.awake) Send(c, "OnDestroy");
    }
    internal void Kill()
    {
      for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Kill();
      foreach (var c in components.ToArray()) if (!(c is Transform)) Remove(c);
      if (transform.parent) transform.parent.children.Remove(transform);
      All.Remove(this); destroyed = transform.destroyed = true;
    }

    public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

    /// <summary>
    /// Walks this object, always, and its children; without includeInactive, children that are
    /// not active in the hierarchy are skipped with theirs.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
      var children = transform.children.Where(c => includeInactive || c.gameObject.activeInHierarchy);
      return components.OfType<T>().Concat(children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }
  }

  public class Component : Object
  {
    internal bool awake;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
  }

  public sealed class SerializeField : Attribute { }
  public class Behaviour : Component { public bool enabled = true; }
  public class MonoBehaviour : Behaviour { }
  /// <summary>
  /// Unity calls Awake on a new ScriptableObject; this stub only runs the constructor and also
  /// needs a public parameterless one.
  /// </summary>
  public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); } }

  public class Transform : Component
  {
    internal List<Transform> children = new List<Transform>();
    internal Transform parentTransform;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => parentTransform;
    public int childCount => children.Count;
    public Transform GetChild(int index) { return children[index]; }
    /// <summary>
    /// Unity's Find also follows paths such as "a/b"; this stub matches only a direct child's exact
    /// name.
    /// </summary>
    public Transform Find(string name) { return children.FirstOrDefault(c => c.name == name); }
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
      var world = position;
      if (parentTransform) parentTransform.children.Remove(this);
      parentTransform = parent;
      if (parent) parent.children.Add(this);
      // Unity keeps world rotation and scale as well; this stub keeps only the world position.
      if (worldPositionStays) position = world;
      gameObject.Activate();
    }

    public Matrix4x4 localToWorldMatrix
    {
      get { var local = Matrix4x4.TRS(localPosition, localRotation, localScale); return parentTransform ? parentTransform.localToWorldMatrix * local : local; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
      get => parentTransform ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
      set => localPosition = parentTransform ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
    }
    public Vector3 forward => localToWorldMatrix.MultiplyVector(Vector3.forward).normalized;
  }

  public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, anchoredPosition; }

  public static class Time
  {
    public static float deltaTime;

    /// <summary>
    /// Steps one frame of the host's loop: Update goes to every live, enabled behaviour that is
    /// active in the hierarchy.
    /// </summary>
    public static void Step(float dt)
    {
      deltaTime = dt;
      // Unity sends Start before the first Update, and sends LateUpdate after it; this stub sends
      // only Update.
      foreach (var b in Object.FindObjectsOfType<MonoBehaviour>()) if (b && b.enabled && b.awake) Object.Send(b, "Update");
    }
  }

  public static class Mathf
  {
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f;
    public static float Sin(float f) { return (float)Math.Sin(f); }
    public static float Cos(float f) { return (float)Math.Cos(f); }
    public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
    public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
    public static float Abs(float f) { return Math.Abs(f); }
    public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
    public static float Min(float a, float b) { return Math.Min(a, b); }
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static int Min(int a, int b) { return Math.Min(a, b); }
    public static int Max(int a, int b) { return Math.Max(a, b); }
    public static float Clamp01(float f) { return Math.Max(0f, Math.Min(1f, f)); }
    public static int RoundToInt(float f) { return (int)Math.Round(f); }
  }

  public static class Random
  {
    static System.Random generator = new System.Random();
    public static void InitState(int seed) { generator = new System.Random(seed); }
    /// <summary>
    /// The seed starts System.Random's sequence, not Unity's, so a seed gives other numbers than in
    /// the engine.
    /// </summary>
    public static int Range(int min, int max) { return generator.Next(min, max); }
  }

  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public static Vector2 one => new Vector2(1f, 1f);
    public static Vector2 up => new Vector2(0f, 1f);
    public static Vector2 right => new Vector2(1f, 0f);
    public float magnitude => Mathf.Sqrt(x * x + y * y);
    public Vector2 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
    public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    public static Vector2 operator *(Vector2 a, float f) { return new Vector2(a.x * f, a.y * f); }
    public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal N.Vector3 n => new N.Vector3(x, y, z);
    internal static Vector3 From(N.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
    public static Vector3 zero => default;
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
    public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
    public static Vector3 operator *(float f, Vector3 a) { return a * f; }
    public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
    public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
    public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3 Cross(Vector3 a, Vector3 b) { return From(N.Vector3.Cross(a.n, b.n)); }
  }

  public struct Quaternion
  {
    internal N.Quaternion q;
    public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

    /// <summary>
    /// Degrees, applied z, then x, then y, as the engine does.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) { return new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) }; }
    public static Quaternion Euler(Vector3 angles) { return Euler(angles.x, angles.y, angles.z); }

    /// <summary>
    /// Turns z onto forward with y as close to up as it can be; a vertical forward keeps x as right.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward)
    {
      var f = forward.normalized; var r = Vector3.Cross(Vector3.up, f);
      r = r.sqrMagnitude < 1e-10f ? Vector3.right : r.normalized; var u = Vector3.Cross(f, r);
      return new Quaternion { q = N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1)) };
    }
    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
      Vector3 a = from.normalized, b = to.normalized, axis = Vector3.Cross(a, b);
      if (axis.sqrMagnitude < 1e-10f)
      {
        if (Vector3.Dot(a, b) > 0f) return identity;
        axis = Vector3.Cross(a, Mathf.Abs(a.x) < .9f ? Vector3.right : Vector3.up);
      }
      return new Quaternion { q = N.Quaternion.CreateFromAxisAngle(axis.normalized.n, (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Vector3.Dot(a, b))))) };
    }
    public static Vector3 operator *(Quaternion r, Vector3 v) { return Vector3.From(N.Vector3.Transform(v.n, r.q)); }
  }

  /// <summary>
  /// Products read as in the engine: a * b applies b first.
  /// </summary>
  public struct Matrix4x4
  {
    internal N.Matrix4x4 m;
    public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
    {
      return new Matrix4x4 { m = N.Matrix4x4.CreateScale(s.n) * N.Matrix4x4.CreateFromQuaternion(r.q) * N.Matrix4x4.CreateTranslation(t.n) };
    }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4 { m = b.m * a.m }; }
    public Matrix4x4 inverse { get { N.Matrix4x4.Invert(m, out var i); return new Matrix4x4 { m = i }; } }
    public Vector3 MultiplyPoint3x4(Vector3 p) { return Vector3.From(N.Vector3.Transform(p.n, m)); }
    public Vector3 MultiplyVector(Vector3 v) { return Vector3.From(N.Vector3.TransformNormal(v.n, m)); }
  }

  public struct Bounds
  {
    Vector3 min, max;
    public Bounds(Vector3 center, Vector3 size) { min = center - size * .5f; max = center + size * .5f; }
    public Vector3 center => (min + max) * .5f;
    public Vector3 size => max - min;
    public void Encapsulate(Vector3 p)
    {
      min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
      max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
    }
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
    public static Color Lerp(Color x, Color y, float t)
    {
      t = Mathf.Clamp01(t);
      return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
  }

  public struct Rect
  {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }

  public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

  public sealed class Mesh : Object
  {
    Vector3[] positions = new Vector3[0], normalList = new Vector3[0];
    Vector2[] uvList = new Vector2[0];
    Color[] colorList = new Color[0];
    List<int[]> submeshes = new List<int[]>();
    public Bounds bounds;

    public Vector3[] vertices { get => positions.ToArray(); set => positions = value.ToArray(); }
    public Vector3[] normals { get => normalList.ToArray(); set => normalList = value.ToArray(); }
    public Vector2[] uv { get => uvList.ToArray(); set => uvList = value.ToArray(); }
    public Color[] colors { get => colorList.ToArray(); set => colorList = value.ToArray(); }
    public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = new List<int[]> { value.ToArray() }; }
    public int subMeshCount => submeshes.Count;
    public void SetVertices(List<Vector3> list) { vertices = list.ToArray(); }
    /// <summary>
    /// The channel is ignored: every call replaces uv, where Unity writes the given channel.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> list) { uv = list.ToArray(); }
    public void SetColors(List<Color> list) { colors = list.ToArray(); }
    public void SetTriangles(IList<int> list, int submesh)
    {
      while (submeshes.Count <= submesh) submeshes.Add(new int[0]);
      submeshes[submesh] = list.ToArray();
    }
    public int[] GetTriangles(int submesh) { return submeshes[submesh].ToArray(); }

    /// <summary>
    /// Each vertex gets the normalised sum of the normals of the triangles that use it.
    /// </summary>
    public void RecalculateNormals()
    {
      normalList = new Vector3[positions.Length];
      var t = triangles;
      for (int i = 0; i + 2 < t.Length; i += 3)
      {
        var face = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
        for (int k = 0; k < 3; k++) normalList[t[i + k]] += face;
      }
      for (int i = 0; i < normalList.Length; i++) normalList[i] = normalList[i].normalized;
    }
    public void RecalculateBounds()
    {
      bounds = new Bounds(positions.Length > 0 ? positions[0] : Vector3.zero, Vector3.zero);
      foreach (var p in positions) bounds.Encapsulate(p);
    }
    /// <summary>
    /// Tangents serve only the renderer, which this stand-in has not.
    /// </summary>
    public void RecalculateTangents() { }

    /// <summary>
    /// Appends each instance's vertices, moved by its matrix, and its submesh's triangles.
    /// </summary>
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
    {
      var v = new List<Vector3>(); var n = new List<Vector3>(); var uvs = new List<Vector2>(); var c = new List<Color>(); var subs = new List<int[]>();
      foreach (var item in combine)
      {
        var mesh = item.mesh; int offset = v.Count, count = mesh.positions.Length;
        Func<Vector3, Vector3> point = p => useMatrices ? item.transform.MultiplyPoint3x4(p) : p;
        Func<Vector3, Vector3> turn = p => useMatrices ? item.transform.MultiplyVector(p).normalized : p;
        v.AddRange(mesh.positions.Select(point));
        n.AddRange(mesh.normalList.Length == count ? mesh.normalList.Select(turn) : new Vector3[count]);
        uvs.AddRange(mesh.uvList.Length == count ? mesh.uvList : new Vector2[count]);
        c.AddRange(mesh.colorList.Length == count ? mesh.colorList : Enumerable.Repeat(Color.white, count));
        subs.Add(mesh.submeshes[item.subMeshIndex].Select(i => i + offset).ToArray());
      }
      positions = v.ToArray(); normalList = n.ToArray(); uvList = uvs.ToArray(); colorList = c.ToArray();
      submeshes = mergeSubMeshes ? new List<int[]> { subs.SelectMany(s => s).ToArray() } : subs;
      RecalculateBounds();
    }
  }

  /// <summary>
  /// Unity gives null for an unknown shader name; this stub always returns a new Shader with that
  /// name.
  /// </summary>
  public sealed class Shader : Object { public static Shader Find(string name) { return new Shader { name = name }; } }

  public class Material : Object
  {
    readonly Dictionary<string, object> properties;
    public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;

    /// <summary>
    /// A new material has the colour and main texture properties.
    /// </summary>
    public Material(Shader shader)
    {
      // HasProperty answers from these two entries and from whatever was set, not from the shader
      // as in Unity.
      properties = new Dictionary<string, object> { { "_Color", Color.white }, { "_MainTex", null } }; name = shader.name;
    }
    public Material(Material source)
    {
      properties = new Dictionary<string, object>(source.properties);
      mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset; name = source.name;
    }
    public bool HasProperty(string property) { return properties.ContainsKey(property); }
    public void SetColor(string property, Color value) { properties[property] = value; }
    public void SetFloat(string property, float value) { properties[property] = value; }
    public void SetTexture(string property, Texture value) { properties[property] = value; }
    public Texture mainTexture { get => properties.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => properties["_MainTex"] = value; }
    /// <summary>
    /// Shader keywords serve only the renderer, which this stand-in has not.
    /// </summary>
    public void DisableKeyword(string keyword) { }
  }

  public enum TextureFormat { RGBA32 }
  public enum FilterMode { Point, Bilinear, Trilinear }
  public enum TextureWrapMode { Repeat, Clamp }

  public class Texture : Object
  {
    public int width, height;
    public FilterMode filterMode;
    public TextureWrapMode wrapMode;
  }

  public sealed class Texture2D : Texture
  {
    Color[] pixels;
    /// <summary>
    /// The format and mip chain are ignored.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void SetPixels(Color[] colors) { pixels = colors.ToArray(); }
    /// <summary>
    /// Uploads to the graphics card, which this stand-in has not.
    /// </summary>
    public void Apply() { }

    /// <summary>
    /// Takes the size from a PNG's header; bytes that are no PNG give false and leave the texture.
    /// </summary>
    public bool LoadImage(byte[] data)
    {
      byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
      if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
      width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
      height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
      pixels = new Color[width * height];
      return true;
    }
  }

  public sealed class Sprite : Object
  {
    public Texture2D texture { get; private set; }
    /// <summary>
    /// Rect, pivot and pixels per unit are dropped; the sprite keeps only its texture.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture }; }
  }

  public class MeshFilter : Component { public Mesh sharedMesh; }
  public class Renderer : Component
  {
    public Material[] sharedMaterials = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
  }
  public class MeshRenderer : Renderer { }
  public class Collider : Component { }
  public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
}

namespace UnityEngine.UI
{
  public class Image : MonoBehaviour { public Sprite sprite; public bool raycastTarget = true, preserveAspect; }
  public class Button : MonoBehaviour { public bool interactable = true; }
}

namespace TMPro
{
  public class TMP_Text : UnityEngine.MonoBehaviour { public string text = ""; }
}
