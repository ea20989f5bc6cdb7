// Plain stand-in for the Unity engine, which cannot run here: only the members that the game's
// scripts, the example and the tests call. It keeps the scene and runs the frame loop that the host
// drives (Engine.Frame); devices print one line as they act and do no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    // Carries the Euler angles, in degrees.
    public struct Quaternion
    {
        public Vector3 eulerAngles;
    }

    public static class Mathf
    {
        public static float Floor(float f) => (float)Math.Floor(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360;
            return delta > 180 ? delta - 360 : delta < -180 ? delta + 360 : delta;
        }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float timeScale = 1;
    }

    public class WaitForSeconds
    {
        public float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // In memory for the run.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs = new Dictionary<string, object>();

        public static bool HasKey(string key) => prefs.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => prefs.TryGetValue(key, out object value) && value is int i ? i : defaultValue;
        public static string GetString(string key) => prefs.TryGetValue(key, out object value) && value is string s ? s : "";
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static void DeleteAll() => prefs.Clear();

        static void Set(string key, object value)
        {
            prefs[key] = value;
            Console.WriteLine("PlayerPrefs: " + key + " = " + value);
        }
    }

    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);
    }

    public class Object
    {
        public string name;

        // A scene copy of a prefab or scene object, with copies of its components; Awake at once.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)") { tag = original.tag };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in original.components)
                copy.components.Add(component.CopyTo(copy));
            copy.SendMessage("Awake");
            return copy;
        }

        // Removes a scene object after t seconds of game time (0: at frame end).
        public static void Destroy(GameObject obj, float t = 0) => Engine.Destroy(obj, t);
    }

    public class GameObject : Object
    {
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf = true;
        public Transform transform = new Transform();
        internal List<Component> components = new List<Component>();
        internal bool started;

        // Joins the scene; a prefab is an asset, not a scene object.
        public GameObject(string name, bool prefab = false)
        {
            this.name = name;
            if (!prefab)
                Engine.scene.Add(this);
        }

        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T found)
                    return found;
            return default;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public static GameObject Find(string name) => Engine.scene.Find(o => o.activeSelf && o.name == name);

        public static GameObject FindGameObjectWithTag(string tag) => Engine.scene.Find(o => o.activeSelf && o.tag == tag);

        // Calls the method, private or public, on each MonoBehaviour of the object.
        public void SendMessage(string methodName, object value = null)
        {
            // A message that no component receives is silently dropped, unlike Unity, whose
            // default options log an error for it.
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (component is MonoBehaviour && method != null)
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, method.GetParameters().Length == 0 ? null : new[] { value }, null);
            }
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;

        // Degrees, 0 to 360.
        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation.eulerAngles = new Vector3(Wrap(value.x), Wrap(value.y), Wrap(value.z)); }
        }

        static float Wrap(float angle) => (angle % 360 + 360) % 360;
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// The routine is not bound to this behaviour, so hiding or removing its object does not
        /// stop it, unlike Unity. Also, a yielded IEnumerator only waits one frame instead of
        /// running as a nested coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(routine);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 angularVelocity;

        // One physics step of torque on a body of unit mass, capped at the engine's default maximum of 7 rad/s.
        public void AddTorque(Vector3 torque)
        {
            // The change to angularVelocity applies at once rather than at the next physics step
            // as in Unity.
            angularVelocity = angularVelocity + torque * 0.02f;
            float speed = angularVelocity.magnitude;
            if (speed > 7)
                angularVelocity = angularVelocity * (7 / speed);
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine("AudioSource: " + clip.name);
    }

    public class Animator : Component
    {
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
    }

    // Contacts come from the host; there is no collision detection.
    public class Collision
    {
        public GameObject gameObject;
    }

    public class Collider : Component { }

    public class AsyncOperation
    {
        public float progress;
        public bool allowSceneActivation = true;
        public bool isDone;
        internal string sceneName;
    }

    // The player loop, driven by the host one frame at a time.
    public static class Engine
    {
        public static readonly List<GameObject> scene = new List<GameObject>();
        static List<(GameObject obj, double at)> destroys = new List<(GameObject, double)>();
        static List<(IEnumerator body, double at)> routines = new List<(IEnumerator, double)>();
        static double time;

        public static void Frame(float length)
        {
            Time.deltaTime = length * Time.timeScale;
            time += Time.deltaTime;
            SceneManagement.SceneManager.Advance();
            var waiting = routines.ToArray();

            foreach (GameObject obj in scene)
            {
                Rigidbody body = obj.GetComponent<Rigidbody>();
                if (obj.activeSelf && body != null && !body.isKinematic)
                    obj.transform.eulerAngles = obj.transform.eulerAngles + body.angularVelocity * (Time.deltaTime * 57.29578f);
            }

            // Objects made during this loop are started and updated in it too.
            for (int i = 0; i < scene.Count; i++)
            {
                GameObject obj = scene[i];
                if (!obj.activeSelf)
                    continue;
                if (!obj.started)
                {
                    obj.started = true;
                    obj.SendMessage("Start");
                }
                obj.SendMessage("Update");
            }

            foreach (var routine in waiting)
            {
                if (routine.at <= time)
                {
                    routines.Remove(routine);
                    Step(routine.body);
                }
            }

            foreach (var destroy in destroys.ToArray())
            {
                if (destroy.at <= time)
                {
                    scene.Remove(destroy.obj);
                    destroys.Remove(destroy);
                }
            }
        }

        // The body runs at once up to its first yield.
        internal static void StartCoroutine(IEnumerator body) => Step(body);

        static void Step(IEnumerator body)
        {
            if (body.MoveNext())
                routines.Add((body, time + (body.Current is WaitForSeconds wait ? wait.seconds : 0)));
        }

        internal static void Destroy(GameObject obj, float t) => destroys.Add((obj, time + t));

        internal static void Clear()
        {
            scene.Clear();
            destroys.Clear();
            routines.Clear();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }

    public class Image : Component
    {
        public float fillAmount = 1;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The host's scene builder, called with the scene's name once the old scene is cleared.
        public static Action<string> sceneBuilder;
        static List<AsyncOperation> loads = new List<AsyncOperation>();

        public static void LoadScene(string sceneName)
        {
            // The old scene is cleared and the new one is built within this call, unlike Unity,
            // where LoadScene takes effect in the next frame.
            loads.Clear();
            Engine.Clear();
            sceneBuilder(sceneName);
        }

        // Progress climbs over a few frames and holds at 0.9f until activation is allowed.
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            AsyncOperation load = new AsyncOperation { sceneName = sceneName };
            loads.Add(load);
            return load;
        }

        internal static void Advance()
        {
            foreach (AsyncOperation load in loads.ToArray())
            {
                if (load.allowSceneActivation && load.progress == 0.9f)
                {
                    LoadScene(load.sceneName);
                    load.isDone = true;
                }
                else
                {
                    load.progress = Math.Min(0.9f, load.progress + 0.3f);
                }
            }
        }
    }
}

namespace UnityEngine.Advertisements { }
