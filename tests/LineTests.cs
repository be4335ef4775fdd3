/*
 * Builds the example line from a small inline levels JSON and drives it frame by frame to check
 * the game scripts: loading and naming, spacing, spawning, queue order and size, serving and
 * defects, rejection along the highway, release from the last waiting room, camera panning and
 * dispatch to the next level. Each test starts with Example.Build, usually through Line, then
 * steers the scene by hand. It makes tasks from the task template and registers them in
 * GameManagerScript, marks servers busy or ready, and holds keys. It then runs frames until a
 * condition holds or a time limit passes, checking counts that vary against ranges.
 */
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in and GameManagerScript keep static state: one test at a time, each on a fresh scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LineTests
{
    // Level 1 unnamed with two queues and one server; level 2 named with one queue and three servers;
    // level 4 with two queues of sizes 1 and 2.
    private static string Levels(int spawnRate) => $$"""
        {"levels": [
          {"levelName": "", "inboundQueueSizes": [2, 3], "spawnRates": [{{spawnRate}}, {{spawnRate}}],
           "servers": [{"serverName": "", "serviceRate": 60}]},
          {"levelName": "Paint", "inboundQueueSizes": [2],
           "servers": [{"serverName": "Brush", "serviceRate": 60}, {"serverName": "", "serviceRate": 60}, {"serverName": "", "serviceRate": 60}]},
          {"levelName": "", "inboundQueueSizes": [3], "servers": [{"serverName": "", "serviceRate": 60}]},
          {"levelName": "", "inboundQueueSizes": [1, 2], "servers": [{"serverName": "", "serviceRate": 60}]}]}
        """;

    // Frame 1 loads the line, frame 2 starts its scripts.
    private static Example Line(int spawnRate = 1)
    {
        Example line = Example.Build(Levels(spawnRate));
        line.Run(0.04f);
        return line;
    }

    /// <summary>
    /// GameObject.Find skips inactive objects and those that a finished frame removed after
    /// Destroy, so for them this throws a NullReferenceException rather than giving null.
    /// </summary>
    private static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();

    private static GameObject NewTask(Example line, Vector3 at, int spawnerID = 1)
    {
        GameObject task = Object.Instantiate(line.TaskPrefab, at, Quaternion.identity);
        // Each hand-made task takes the next taskCount and joins GameManagerScript.tasks, the list
        // that the last waiting room test expects a leaving task to drop out of.
        task.GetComponent<TaskScript>().SetTask(++GameManagerScript.taskCount, 10, spawnerID);
        task.GetComponent<TaskScript>().SendTo(at);
        GameManagerScript.tasks.Add(task);
        return task;
    }

    // The level's servers busy, so that it dispatches nothing.
    private static void Block(string level)
    {
        Find<Level>(level).servers.ForEach(s => s.GetComponent<ServerScript>().Status = Status.Serving);
        Find<Level>(level).nonServingServer = null;
    }

    /// <summary>
    /// The offset is about 1.68 long, under the 1.5 server radius plus the 0.25 task radius, so a
    /// task made here overlaps the server's collider.
    /// </summary>
    private static Vector3 ServingPoint(string server) => GameObject.Find(server).transform.position + new Vector3(0, -1.125f, -1.25f);

    private static bool RunUntil(Func<bool> done, float seconds)
    {
        // The condition is checked before each frame, so one that already holds costs no frame; 5
        // s allows 250 frames, and the result says whether the condition held at the end.
        for (int i = 0; i < seconds / Time.deltaTime && !done(); i++)
        {
            Engine.Frame();
        }
        return done();
    }

    [Fact]
    public void LoadsTheLineFromTheLevelsJson()
    {
        Example line = Example.Build(Levels(1));
        line.Run(0.02f);

        Assert.Equal(new Vector3(-30, 0, -15), GameObject.Find("RejectHighway").transform.position);
        Level first = Find<Level>("Level_1"), second = Find<Level>("Paint");
        // Unnamed queues and servers get their level and place in their names, as in Queue_1.2,
        // while a named server such as Brush keeps its name.
        Assert.Equal(new[] { "Queue_1.1", "Queue_1.2" }, first.inboundQueues.Select(q => q.name));
        Assert.Equal(new[] { 2, 3 }, first.inboundQueues.Select(q => q.GetComponent<QueueScript>().maxLength));
        Assert.Equal(new[] { "Brush", "Server_2.2", "Server_2.3" }, second.servers.Select(s => s.name));
        Assert.All(second.servers, s => Assert.Same(second.transform, s.transform.parent));
        Assert.Equal(new Vector3(-18, 0.5f, 0), first.currWR.transform.position);
        Assert.Equal("WR_2", second.currWR.name);
        // Assert.Same: a level's outbound queues are the very list of the next level's inbound
        // queues, so both levels see one set of queues.
        Assert.Same(second.inboundQueues, first.outboundQueues);
        Assert.Same(Find<Level>("Level_4").inboundQueues, Find<Level>("Level_3").outboundQueues);
        Assert.NotNull(Find<SpawnerWaitingRoomScript>("WR_0.2"));
        Assert.False(line.LoadingCanvas.activeSelf);
    }

    [Fact]
    public void PlacesOneQueueOrServerAtZeroAndSpreadsSeveralEvenly()
    {
        Line();
        float Z(string name) => GameObject.Find(name).transform.position.z;

        Assert.Equal(0, Z("Server_1.1"));
        Assert.Equal(0, Z("Queue_2.1"));
        // Two items sit 6 apart around 0 and three sit 7.5 apart; the spawner waiting rooms take
        // the z of their queues.
        Assert.Equal(new[] { -3f, 3f }, new[] { Z("Queue_1.1"), Z("Queue_1.2") });
        Assert.Equal(new[] { -3f, 3f }, new[] { Z("WR_0.1"), Z("WR_0.2") });
        Assert.Equal(new[] { -7.5f, 0, 7.5f }, new[] { Z("Brush"), Z("Server_2.2"), Z("Server_2.3") });
    }

    [Fact]
    public void SpawnersMakeNumberedTasksAtTheirRateIntoTheirQueues()
    {
        Line(120);

        Assert.True(RunUntil(() => GameObject.Find("Task1") != null, 5));
        GameObject task = GameObject.Find("Task1");
        Assert.Equal("1", task.transform.GetChild(6).GetComponent<TextMeshPro>().text);
        var queue = Find<QueueScript>("Queue_1." + task.GetComponent<TaskScript>().spawnerID);
        Assert.True(RunUntil(() => queue.Tasks.Contains(task), 5));

        List<QueueScript> queues = Engine.Objects.Select(o => o.GetComponent<QueueScript>()).Where(q => q != null).ToList();
        // 1500 frames are 30 s at 0.02 s each, and the queue sizes are checked after every one of
        // them.
        for (int i = 0; i < 1500; i++)
        {
            Engine.Frame();
            Assert.All(queues, q => Assert.InRange(q.GetTaskCount(), 0, q.maxLength));
        }
        // Two spawners at a mean of 0.5 s each make about 120 tasks in 30 s; those the full queues refuse wait.
        Assert.InRange(GameManagerScript.taskCount, 70, 180);
        Assert.NotEmpty(Find<SpawnerWaitingRoomScript>("WR_0.1").Tasks);
    }

    [Fact]
    public void QueuesLineUpFirstInFirstOutUpToTheirSize()
    {
        Example line = Line();
        // With Paint's servers busy, nothing leaves Queue_2.1, whose size is 2, so the third task
        // is refused and the first two keep their places.
        Block("Paint");
        var queue = Find<QueueScript>("Queue_2.1");
        GameObject a = NewTask(line, queue.endPoint), b = NewTask(line, queue.endPoint);
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);

        Assert.True(queue.EnqueueTask(a) && queue.EnqueueTask(b));
        Assert.False(queue.EnqueueTask(NewTask(line, queue.endPoint)));
        line.Run(3);
        Assert.Equal(queue.startPoint, a.transform.position);
        Assert.Equal(Vector3.Lerp(queue.startPoint, queue.endPoint, 0.5f), b.transform.position);
        Assert.Same(a, queue.DequeueTask());
        Assert.Same(b, queue.DequeueTask());
        Assert.Null(queue.DequeueTask());
        Console.SetOut(console);
        Assert.Contains("List is at maximum capacity.", log.ToString());
        Assert.Contains("List is empty.", log.ToString());
    }

    [Fact]
    public void ServersServeTasksThatPassLevelByLevel()
    {
        Line(300);
        var server = Find<ServerScript>("Server_1.1");
        Renderer renderer = server.GetComponent<Renderer>();

        Assert.True(RunUntil(() => renderer.material.color.Equals(Color.red), 10));
        Assert.Equal(Status.Serving, server.Status);
        Assert.True(server.GetComponent<Animator>().GetBool("on_Serving"));
        GameObject task = GameManagerScript.tasks.MinBy(t => (t.transform.position - server.transform.position).magnitude);
        Assert.True(RunUntil(() => renderer.material.color.Equals(Color.green), 60));
        Engine.Frame();
        Assert.Equal(Status.Ready, server.Status);
        bool defective = task.GetComponent<TaskScript>().defectedTask;
        // Whether the task turned defective is left to chance, so the test reads the flag and
        // expects the matching tag, and expects the task in WR_1 only if it is good.
        Assert.Equal(defective ? "rejectedTask" : "task", task.tag);
        Assert.Equal(!defective, Find<WaitingRoomScript>("WR_1").Tasks.Contains(task));

        Assert.True(RunUntil(() => Find<WaitingRoomScript>("WR_2").Tasks.Count > 0, 30));
    }

    [Fact]
    public void ServiceTurnsOneTaskInFiveDefectiveAndMendsHalf()
    {
        Example line = Line();
        var server = Find<ServerScript>("Server_1.1");
        var task = NewTask(line, new Vector3()).GetComponent<TaskScript>();
        int turned = 0, mended = 0;
        for (int i = 0; i < 2000; i++)
        {
            task.defectedTask = false;
            server.qualityCheck(task.gameObject);
            turned += task.defectedTask ? 1 : 0;
            server.qualityUpdate(task.gameObject);
            mended += task.defectedTask ? 0 : 1;
        }
        // Out of 2000: about 400 turned; of those about 200 mended, the 1600 good ones stay good.
        Assert.InRange(turned, 300, 500);
        // mended also counts tasks that were never turned, so 2000 - turned is taken off: with 400
        // turned and 200 of them mended back, 1800 - 1600 leaves 200.
        Assert.InRange(mended - (2000 - turned), 130, 270);
    }

    [Fact]
    public void RejectedTasksGoBackAlongTheHighwayThreeLevelsOrToTheirOwnSpawner()
    {
        Example line = Line();
        var highway = Find<RejectTaskScript>("RejectHighway");
        GameObject fromLevel4 = NewTask(line, ServingPoint("Server_4.1"));
        GameObject fromLevel2 = NewTask(line, ServingPoint("Brush"), 2);
        highway.Reject(fromLevel4, GameObject.Find("Server_4.1"));
        highway.Reject(fromLevel2, GameObject.Find("Brush"));
        fromLevel4.tag = fromLevel2.tag = "rejectedTask";
        float lowestZ = 0;

        bool Back(GameObject task)
        {
            // Every check records the z of level 4's task, even while the test waits on the other
            // task, so the lowest point on its way is kept.
            lowestZ = Math.Min(lowestZ, fromLevel4.transform.position.z);
            return task.tag == "task";
        }

        Assert.True(RunUntil(() => Back(fromLevel2), 30));
        // From level 2 there are not three levels to go back, so the task is expected in the room
        // of its own spawner, 2, and not in spawner 1's.
        Assert.Contains(fromLevel2, Find<SpawnerWaitingRoomScript>("WR_0.2").Tasks);
        Assert.DoesNotContain(fromLevel2, Find<SpawnerWaitingRoomScript>("WR_0.1").Tasks);
        Assert.True(RunUntil(() => Back(fromLevel4), 30));
        Assert.Contains(fromLevel4, Find<WaitingRoomScript>("WR_1").Tasks);
        // Three levels back from level 4 is WR_1, and -15 is the reject highway's z from the load
        // test, so the task went along the highway.
        Assert.Equal(-15, lowestZ);
    }

    [Fact]
    public void TheLastWaitingRoomLetsOneTaskLeaveEveryThreeSeconds()
    {
        Example line = Line();
        var lastRoom = Find<WaitingRoomScript>("WR_4");
        GameObject first = NewTask(line, lastRoom.transform.position), second = NewTask(line, lastRoom.transform.position);
        lastRoom.AddToWR(first);
        lastRoom.AddToWR(second);

        // 2.9 s is 145 frames and 0.2 s is ten more, so the first task must leave between 2.9 s
        // and 3.1 s; the second is gone three seconds after that.
        line.Run(2.9f);
        Assert.NotNull(GameObject.Find(first.name));
        line.Run(0.2f);
        Assert.Null(GameObject.Find(first.name));
        Assert.DoesNotContain(first, GameManagerScript.tasks);
        Assert.NotNull(GameObject.Find(second.name));
        line.Run(3);
        Assert.Null(GameObject.Find(second.name));
    }

    [Fact]
    public void ArrowKeysPanTheCamera()
    {
        Example line = Line();
        Vector3 start = line.Camera.transform.position;

        line.Run(1);
        Assert.Equal(start, line.Camera.transform.position);
        Engine.Held.Add(KeyCode.RightArrow);
        line.Run(1);
        // Fifty frames with the right arrow held move the camera 5 in x; Vector3's Equals allows a
        // difference under 1e-5.
        Assert.Equal(start + new Vector3(5, 0, 0), line.Camera.transform.position);
        Engine.Held.Clear();
        Engine.Held.Add(KeyCode.UpArrow);
        line.Run(1);
        Assert.Equal(start + new Vector3(5, 0, 5), line.Camera.transform.position);
    }

    [Fact]
    public void LevelsSendOnToTheLeastFilledOpenQueueAndWaitWhileAllAreFull()
    {
        Example line = Line();
        Block("Level_4");
        QueueScript small = Find<QueueScript>("Queue_4.1"), large = Find<QueueScript>("Queue_4.2");
        GameObject waiting = NewTask(line, large.endPoint);
        // Level 4's queues now hold 0 of 1 and 1 of 2 tasks, and while it is blocked the level
        // takes from neither.
        large.EnqueueTask(waiting);
        Engine.Frame();
        var room = Find<WaitingRoomScript>("WR_3");
        Vector3 inRoom = room.transform.position - new Vector3(0, 0.125f, 0);
        GameObject a = NewTask(line, inRoom), b = NewTask(line, inRoom), c = NewTask(line, inRoom);
        room.AddToWR(a);
        room.AddToWR(b);
        room.AddToWR(c);

        line.Run(0.1f);
        // a goes to the small queue, which holds fewer tasks and is then full, so b goes to the
        // large one, and c stays in the room because both queues are full.
        Assert.Equal(new[] { a }, small.Tasks);
        Assert.Equal(new[] { waiting, b }, large.Tasks);
        Assert.Equal(new[] { c }, room.Tasks);

        // Picking anew, as after a dispatch, the freed level serves the oldest head, here in its later queue.
        Find<Level>("Level_4").lowestTimeInboundQueue = null;
        Find<ServerScript>("Server_4.1").Status = Status.Ready;
        Engine.Frame();
        Assert.DoesNotContain(waiting, large.Tasks);
    }

    [Fact]
    public void ServersServeOnlyTasksThatEnterWhileTheyAreServing()
    {
        Example line = Line();
        string[] servers = { "Brush", "Server_2.2", "Server_2.3" };
        Find<ServerScript>("Server_2.2").Status = Status.Serving;
        Find<ServerScript>("Server_2.3").Status = Status.Serving;
        NewTask(line, ServingPoint("Brush"));
        NewTask(line, ServingPoint("Server_2.2")).tag = "rejectedTask";
        NewTask(line, ServingPoint("Server_2.3"));

        // One frame lets the overlap check run: Brush is not serving and Server_2.2's task is
        // rejected, so only Server_2.3 turns red.
        line.Run(0.02f);
        Assert.Equal(new[] { Color.green, Color.green, Color.red }, servers.Select(s => Find<Renderer>(s).material.color));
    }
}
