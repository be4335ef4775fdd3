/*
 * Builds the whole simulated pipeline from a JSON text asset at start, then keeps removing
 * finished tasks from the last level's waiting room. LoadLevel lays out the levels left to right
 * along X. Each level gets a level object, its inbound queues, its servers and its waiting room,
 * and xAxis advances by the longest queue plus fixed gaps. Once every level exists, each level's
 * outbound queues are linked to the next level's inbound queues. Spawner waiting rooms feeding
 * level one are then created from the first level's spawn rates. The static tasks list and
 * taskCount are shared with the spawners, which add to them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameManagerScript : MonoBehaviour
{
    [SerializeField] 
    private LevelList jsonLevelsList;

    [SerializeField] 
    private GameObject managerCanvas;
    [SerializeField] 
    private GameObject loadingCanvas;
    [SerializeField] 
    private GameObject levelPrefab;
    [SerializeField] 
    private GameObject queuePrefab;
    [SerializeField] 
    private GameObject serverPrefab;
    [SerializeField]
    private TextAsset jsonFile;
    [SerializeField] 
    private GameObject waitingRoomPrefab;
    [SerializeField] 
    private GameObject taskPrefab;

    /// <summary>
    /// Shared across instances: spawners append each new task, and DeleteTask removes tasks as they
    /// leave the final waiting room.
    /// </summary>
    public static List<GameObject> tasks = new List<GameObject>();
    [SerializeField]
    private GameObject rejectHighwayPrefab;
    [SerializeField]
    private GameObject spawnerWaitingRoomPrefab;
    private List<GameObject> levelsSpawned = new List<GameObject>();
    private GameObject TasksObject;
    /// <summary>
    /// X position of the reject highway and the first level; spawner waiting rooms sit two units
    /// further left.
    /// </summary>
    private float startingXAxis = -30f;
    /// <summary>
    /// Incremented by each spawner before use, so task ids are sequential starting at 1.
    /// </summary>
    public static int taskCount = 0;
    /// <summary>
    /// Keeps Update from starting a second DeleteTask coroutine while one is still waiting.
    /// </summary>
    private bool deleting;
    /// <summary>
    /// Waiting room of the final level, set at the end of LoadLevel; tasks in it have passed every
    /// level.
    /// </summary>
    private GameObject lastWR;

    private void Start()
    {
        LoadLevel(jsonFile.text);
        deleting = false;
    }

    /// <summary>
    /// Spreads num points symmetrically around z = 0, with the outer points at plus or minus
    /// gap*num/2. For example, gap 3 and num 3 give a start of -4.5, a step of 4.5 and positions
    /// -4.5, 0, 4.5. With num 1 the float step divides by zero and is infinite, so the single point
    /// is set to 0 before the loop uses it.
    /// </summary>
    private float[] generateZPositions(float gap, int num)
    {
        float factorForZ = - (gap * num) / 2;
        float gapBetweenZPoints = (- factorForZ - factorForZ)/(num - 1);
        float[] zValues = new float[num];
        if (num == 1)
        {
            zValues[0] = 0;
            return zValues;
        }
        for (int i = 0; i < num; i++) 
        {
            zValues[i] = factorForZ + i * gapBetweenZPoints;
        }
        return zValues;
    }

    private void LoadLevel(string jsonString)
    {
        // The loading canvas stays visible only while this method builds the scene.
        managerCanvas.SetActive(false);
        loadingCanvas.SetActive(true);

        // One reject highway is shared by every server of every level and sits at the starting X,
        // at z = -15.
        GameObject rejectHighway = Instantiate(rejectHighwayPrefab, new Vector3(startingXAxis,0,-15), Quaternion.identity);
        rejectHighway.GetComponent<RejectTaskScript>().SetHighway();
        jsonLevelsList = JsonUtility.FromJson<LevelList>(jsonString);
        float xAxis = startingXAxis;
        int numLevels = jsonLevelsList.levels.Length;
        float[] zPos;
        int serverCount;

        for (int i=0; i<numLevels; i++) 
        {
            LevelClass currLevelClass = jsonLevelsList.levels[i];
            GameObject levelObject = Instantiate(levelPrefab, new Vector3(xAxis, 0f, 0f), Quaternion.identity);

            int queueCount = currLevelClass.inboundQueueSizes.Length;

            // LINQ Max throws on an empty array, so every level needs at least one inbound queue
            // size.
            int maxLength = currLevelClass.inboundQueueSizes.Max();
            // Each queue's front sits at the new xAxis and extends back by its own size, so the
            // longest queue ends at the previous xAxis. For example, starting at -30 with sizes
            // {4, 6}, xAxis becomes -24; queue 1 spans -24 to -28 and queue 2 spans -24 to -30.
            xAxis = xAxis + maxLength;

            List<GameObject> queues = new List<GameObject>();
            zPos = generateZPositions(3f, queueCount);
            for (int j=0; j<queueCount; j++)
            {
                GameObject queueInstance = Instantiate(queuePrefab, new Vector3(xAxis, 0f, zPos[j]), Quaternion.identity);
                // The start point is the queue head near the servers and the end point is its
                // tail; level and queue ids are 1-based and used only for naming.
                queueInstance
                    .GetComponent<QueueScript>()
                    .SetQueue(levelObject
                                , new Vector3(xAxis, 0.125f, zPos[j])
                                , new Vector3(xAxis - currLevelClass.inboundQueueSizes[j], 0.125f, zPos[j])
                                , currLevelClass.inboundQueueSizes[j]
                                , i + 1
                                , j + 1);
                queues.Add(queueInstance);
            }
            // Fixed gaps of 5 before the servers, 4 before the waiting room and 1 after it
            // separate the parts of a level from the next level.
            xAxis = xAxis + 5;
            serverCount = currLevelClass.servers.Length;
            zPos = generateZPositions(5f, serverCount);
            List<GameObject> serversList = new List<GameObject>();
            for (int j=0; j<serverCount; j++)
            {
                GameObject serverInstance = Instantiate(serverPrefab, new Vector3(xAxis, 1.25f, zPos[j]), Quaternion.identity);
                serverInstance
                    .GetComponent<ServerScript>()
                    .SetServer(levelObject
                                , currLevelClass.servers[j].serviceRate
                                , currLevelClass.servers[j].serverName
                                , rejectHighway
                                , i + 1
                                , j + 1);
                serversList.Add(serverInstance);
            }
            xAxis = xAxis + 4;
            GameObject waitingRoom = Instantiate(waitingRoomPrefab, new Vector3(xAxis, 0.5f, 0f), Quaternion.identity, levelObject.transform);
            waitingRoom
                .GetComponent<WaitingRoomScript>()
                .SetWR(i + 1);
            // Servers send every task that passes its quality check to this level's waiting room.
            foreach (GameObject server in serversList) {
                server.GetComponent<ServerScript>().SetWR(waitingRoom);
            }

            xAxis += 1;
            levelObject
                .GetComponent<Level>()
                .SetLevel(
                i + 1,
                currLevelClass.levelName,
                queues,
                serversList,
                waitingRoom
                );
            levelsSpawned.Add(levelObject);
        }

        // The highway needs the full level list to look up a waiting room several levels upstream.
        rejectHighway.GetComponent<RejectTaskScript>().levels = levelsSpawned;
        for (int k=0; k<numLevels-1; k++) {
            // Level k's outbound list is the same list object as level k+1's inbound list, so
            // tasks it forwards are served by the next level. The last level's outbound queues are
            // not set here.
            levelsSpawned[k].GetComponent<Level>().outboundQueues = levelsSpawned[k+1].GetComponent<Level>().inboundQueues;
        }

        TasksObject = new GameObject("TasksObject");
        List<GameObject> spawnerWaitingRooms = new List<GameObject>();

        // Spawn rates are read only from the first level. Spawner k feeds inbound queue k of level
        // 1, so that level needs at least as many inbound queues as spawn rates.
        int[] spawnRates = jsonLevelsList.levels[0].spawnRates;
        int numSpawnQueues = spawnRates.Length;
        zPos = generateZPositions(3f, numSpawnQueues);

        for (int k=0; k<numSpawnQueues; k++) {
            // Spawner rooms are parented to this manager and placed two units left of the first
            // level.
            GameObject WR = Instantiate(spawnerWaitingRoomPrefab, new Vector3(startingXAxis - 2, 0.5f, zPos[k]), Quaternion.identity, transform);
            WR.GetComponent<SpawnerWaitingRoomScript>().SetWR(spawnRates[k], taskPrefab, TasksObject, k+1, levelsSpawned[0].GetComponent<Level>().inboundQueues[k]);
            spawnerWaitingRooms.Add(WR);
        }
        rejectHighway.GetComponent<RejectTaskScript>().spawnerWaitingRooms = spawnerWaitingRooms;
        // Must follow the level loop, since it needs the final level's waiting room.
        lastWR = levelsSpawned[levelsSpawned.Count-1].GetComponent<Level>().currWR;
        loadingCanvas.SetActive(false);
    }

    /// <summary>
    /// Serializable shapes that JsonUtility fills from the level JSON; field names must match the
    /// JSON keys.
    /// </summary>
    [System.Serializable]
    public class ServerClass
    {
        public string serverName;
        public int serviceRate;
        public string prefabName;
    }
    [System.Serializable]
    public class LevelClass
    {
        public int id;
        public  ServerClass[] servers;
        public int[] inboundQueueSizes;
        public int[] spawnRates;
        public string prefabName;
        public string levelName;
    }

    [System.Serializable]
    public class LevelList
    {
        public LevelClass[] levels;
    }

    // Update is called once per frame
    private void  Update(){
        if (!deleting) {
            StartCoroutine(DeleteTask());
        }
    }

    /// <summary>
    /// Waits three seconds, then takes the head task of the final waiting room, if there is one,
    /// out of the shared list and destroys it. Clearing deleting lets the next Update start another
    /// round, so at most one task leaves about every three seconds.
    /// </summary>
    private IEnumerator DeleteTask() {
        deleting = true;
        yield return new WaitForSeconds(3.0f);
        GameObject top = lastWR.GetComponent<WaitingRoomScript>().RemoveFromWR();
        if (top != null) {
            tasks.Remove(top);
            Destroy(top);
        }
        deleting = false;
    }
}
