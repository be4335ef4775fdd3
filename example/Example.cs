// The start: does the part of Unity's scene and prefabs (the templates, the canvases, the camera and the
// GameManager with its serialized fields), then runs the frames on the engine stand-in and prints the scene.
using System.Reflection;
using TMPro;
using UnityEngine;

/// <summary>
/// Holds the three scene objects that the tests reach after Build: the camera, the loading canvas
/// and the task template.
/// </summary>
public class Example
{
    public GameObject Camera, LoadingCanvas, TaskPrefab;

    public static Example Build(string levelsJson)
    {
        // Reset comes first: each GameObject constructor below adds to the engine's scene list,
        // and the static task list and counter would otherwise keep an earlier Build's tasks.
        Engine.Reset();
        GameManagerScript.tasks.Clear();
        GameManagerScript.taskCount = 0;
        var scene = new Example();

        scene.TaskPrefab = Prefab<TaskScript>("Task", 0.25f);
        // The seven bare parts go under the template in this order, so GetChild(1) and
        // GetChild(6), here and in the tests, reach the coloured part and the label.
        for (int i = 0; i < 7; i++)
        {
            new GameObject("Part" + i).transform.parent = scene.TaskPrefab.transform;
        }
        scene.TaskPrefab.transform.GetChild(1).gameObject.AddComponent<Renderer>().material = new Material { color = Color.green };
        scene.TaskPrefab.transform.GetChild(6).gameObject.AddComponent<TextMeshPro>();
        Engine.Prefab(scene.TaskPrefab); // again: the parts made since are in the scene until then

        GameObject server = Prefab<ServerScript>("Server", 1.5f);
        server.AddComponent<Renderer>();
        server.AddComponent<Animator>();
        ServerScript serverScript = server.GetComponent<ServerScript>();
        serverScript.redMaterial = new Material { color = Color.red };
        serverScript.greenMaterial = new Material { color = Color.green };
        serverScript.blueMaterial = new Material { color = Color.blue };

        var managerCanvas = new GameObject("ManagerCanvas");
        managerCanvas.AddComponent<Canvas>();
        scene.LoadingCanvas = new GameObject("LoadingCanvas");
        scene.LoadingCanvas.AddComponent<Canvas>();
        scene.Camera = new GameObject("Main Camera");
        scene.Camera.transform.position = new Vector3(0, 1, -10);
        scene.Camera.AddComponent<CameraScript>();
        // Each key must name a non-public instance field of GameManagerScript: GetField gives null
        // for any other name, and SetValue on that null throws.
        var fields = new Dictionary<string, object>
        {
            ["managerCanvas"] = managerCanvas,
            ["loadingCanvas"] = scene.LoadingCanvas,
            ["levelPrefab"] = Prefab<Level>("Level"),
            ["queuePrefab"] = Prefab<QueueScript>("Queue"),
            ["serverPrefab"] = server,
            ["jsonFile"] = new TextAsset(levelsJson),
            ["waitingRoomPrefab"] = Prefab<WaitingRoomScript>("WaitingRoom", 0.5f),
            ["taskPrefab"] = scene.TaskPrefab,
            ["rejectHighwayPrefab"] = Prefab<RejectTaskScript>("RejectHighway"),
            ["spawnerWaitingRoomPrefab"] = Prefab<SpawnerWaitingRoomScript>("SpawnerWaitingRoom", 0.5f),
        };
        // The fields are set before any frame runs, so a Start of the manager, sent in the first
        // Frame, already sees them.
        GameManagerScript manager = new GameObject("GameManager").AddComponent<GameManagerScript>();
        foreach (var (name, value) in fields)
        {
            typeof(GameManagerScript).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, value);
        }
        return scene;
    }

    // A template out of the scene with its script and, given a radius, a trigger collider.
    private static GameObject Prefab<T>(string name, float radius = 0) where T : MonoBehaviour, new()
    {
        var template = new GameObject(name);
        template.AddComponent<T>();
        // A radius of 0, the default, leaves the template without a collider, as for the level,
        // the queue and the reject highway.
        if (radius > 0)
        {
            template.AddComponent<Collider>().radius = radius;
        }
        Engine.Prefab(template);
        return template;
    }

    public void Run(float seconds)
    {
        // Frames are counted by rounding, at 0.02 s each: Run(1) makes 50 frames, Run(0.04f) makes
        // two, and a time under half a frame makes none.
        for (int i = 0; i < Math.Round(seconds / Time.deltaTime); i++)
        {
            Engine.Frame();
        }
    }

    public static void Main(string[] args)
    {
        string levels = "src/Assets/levels.json";
        float seconds = 60;
        var held = new List<KeyCode>();
        // Options come in name and value pairs; a last name with no value after it is ignored, and
        // an unknown name throws before anything is built.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--levels": levels = args[i + 1]; break;
                case "--seconds": seconds = float.Parse(args[i + 1]); break;
                // --hold takes KeyCode names joined by commas, such as UpArrow,RightArrow;
                // Enum.Parse throws on a name that is not in KeyCode.
                case "--hold": held.AddRange(args[i + 1].Split(',').Select(Enum.Parse<KeyCode>)); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        Example scene = Build(File.ReadAllText(levels));
        // Held keys go in only after Build, because Build resets the engine and with it the held
        // set.
        Engine.Held.UnionWith(held);
        scene.Run(seconds);
        Console.WriteLine($"--- scene at {Time.time:F2} s");
        // Only roots start a printout, each with its subtree; templates are not printed, because
        // Prefab took them out of the scene list.
        foreach (GameObject gameObject in Engine.Objects.Where(o => o.transform.parent == null))
        {
            Print(gameObject.transform, "");
        }
    }

    private static void Print(Transform transform, string indent)
    {
        if (!transform.gameObject.activeSelf || !Shown(transform))
        {
            return;
        }
        Renderer renderer = transform.GetComponent<Renderer>();
        TextMeshPro label = transform.GetComponent<TextMeshPro>();
        object[] parts = { transform.gameObject.name, transform.position, renderer?.material.color, label?.text };
        Console.WriteLine(indent + string.Join(" ", parts.Where(part => part != null)));
        for (int i = 0; i < transform.childCount; i++)
        {
            Print(transform.GetChild(i), indent + "  ");
        }
    }

    /// <summary>
    /// Every object's first component is its Transform, so a length over 1 means it carries
    /// something more; an object also shows through a shown descendant, so in a task the bare Part0
    /// is hidden but Part1, with its renderer, prints.
    /// </summary>
    private static bool Shown(Transform transform) =>
        transform.gameObject.GetComponents<Component>().Length > 1
        || Enumerable.Range(0, transform.childCount).Any(i => Shown(transform.GetChild(i)));
}
