// Stand-in for Unity's player loop, which Unity's API does not show: the host (the example, the tests) keeps prefab
// templates out of the scene with Prefab, holds keys in Held, runs Frame and starts a new scene with Reset.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal class Coroutine
        {
            internal MonoBehaviour owner;
            internal IEnumerator routine;
            internal float due;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly HashSet<GameObject> destroyed = new HashSet<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        private static int frame;
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static IReadOnlyList<GameObject> Objects => objects;

        public static void Prefab(GameObject template) => Remove(template);

        public static void Reset()
        {
            objects.Clear();
            destroyed.Clear();
            coroutines.Clear();
            touching.Clear();
            Held.Clear();
            frame = 0;
            Time.time = 0;
        }

        // Start, Update, coroutines, triggers, Destroy, then the clock: what is made during a frame first runs in the next.
        public static void Frame()
        {
            List<GameObject> live = objects.Where(o => o.activeInHierarchy).ToList();
            List<MonoBehaviour> behaviours = live.SelectMany(o => o.GetComponents<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.gameObject.activeInHierarchy))
            {
                Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.Where(c => c.due <= Time.time).ToList())
            {
                coroutines.Remove(coroutine);
                Resume(coroutine);
            }
            // Unity runs physics and its trigger messages before Update and needs a Rigidbody on
            // one side; here the check comes after Update and coroutines, every pair of colliders
            // counts, and each collider is a sphere of its radius.
            List<Collider> colliders = live.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<Collider>()).ToList();
            var overlapping = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if ((a.transform.position - b.transform.position).magnitude < a.radius + b.radius
                        && overlapping.Add((a, b)) && !touching.Contains((a, b)))
                    {
                        // Only OnTriggerEnter is sent, when a pair starts to overlap; Unity also
                        // sends OnTriggerStay and OnTriggerExit.
                        Enter(a, b);
                        Enter(b, a);
                    }
                }
            }
            touching = overlapping;
            foreach (GameObject gameObject in destroyed)
            {
                Remove(gameObject);
                gameObject.transform.parent = null;
            }
            destroyed.Clear();
            Time.time = ++frame * Time.deltaTime;
        }

        // Runs a coroutine up to its next yield; one that waits is resumed by Frame when its time is up.
        internal static void Resume(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return;
            }
            coroutine.due = Time.time + ((coroutine.routine.Current as WaitForSeconds)?.seconds ?? 0f);
            coroutines.Add(coroutine);
        }

        private static void Remove(GameObject gameObject)
        {
            objects.Remove(gameObject);
            coroutines.RemoveAll(c => c.owner.gameObject == gameObject);
            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                Remove(gameObject.transform.GetChild(i).gameObject);
            }
        }

        private static void Enter(Collider collider, Collider other)
        {
            foreach (MonoBehaviour behaviour in collider.gameObject.GetComponents<MonoBehaviour>())
            {
                Send(behaviour, "OnTriggerEnter", other);
            }
        }

        private static void Send(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}
