/*
 * Acts as the source for one inbound queue of the first level. It creates tasks at random
 * intervals, holds them in a FIFO list, and moves the head into its outbound queue once that queue
 * has room. Rejected tasks from early levels return here through the reject highway and rejoin the
 * list when they touch the trigger. SetWR must run before the first Update, which reads the
 * outbound queue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpawnerWaitingRoomScript : MonoBehaviour
{
    public List<GameObject> Tasks;
    private GameObject outboundQueue;

    /// <summary>
    /// Ensures that only one SpawnTask coroutine waits at a time.
    /// </summary>
    private bool spawning;
    /// <summary>
    /// Arrivals per minute, used as the exponential rate in SpawnTask.
    /// </summary>
    private int lambda;
    private GameObject taskPrefab;
    private GameObject taskParent;
    private int spawnerID;

    public void SetWR(int spawnRate, GameObject prefab, GameObject parentObject, int id, GameObject queueObject)
    {
        gameObject.name = "WR_0." + id;
        lambda = spawnRate;
        taskPrefab = prefab;
        taskParent = parentObject;
        spawnerID = id;
        outboundQueue = queueObject;
    }
    private void Start()
    {
        Tasks = new List<GameObject>();
        spawning = false;
    }

    // Update is called once per frame
    private void Update()
    {
        if (!spawning) {
            StartCoroutine(SpawnTask());
        }
        if (!outboundQueue.GetComponent<QueueScript>().isFull()) {
                GameObject candidate = PeekFromWR();
                // The head must be standing at the room before it moves into the queue.
                if (candidate != null && candidate.GetComponent<TaskScript>().atLastPos())
                {
                    candidate = RemoveFromWR();
                    outboundQueue.GetComponent<QueueScript>().EnqueueTask(candidate);
                }
        }
    }

    public bool AddToWR(GameObject task)
    {
        Tasks.Add(task);
        task.GetComponent<TaskScript>().SendTo(transform.position);
        return true;
    }

    public GameObject RemoveFromWR()
    {
        if (Tasks.Count == 0)
        {
            return null;
        }

        GameObject temp = Tasks[0];
        Tasks.RemoveAt(0);

        return temp;
    }

    private IEnumerator SpawnTask() {
        spawning = true;
        float u = Random.Range(0.0f, 1.0f);
        // Exponential gap between arrivals with mean 60/lambda seconds; for example, lambda 10
        // gives 6 s on average.
        float t = (Mathf.Log(1 - u) / (-lambda)) * 60;

        yield return new WaitForSeconds(t);
        GameObject p = Instantiate(taskPrefab, transform.position, Quaternion.identity, taskParent.transform);
        // The assignment inside the call bumps the shared counter first, so ids start at 1; speed
        // is fixed at 10.
        p.GetComponent<TaskScript>().SetTask(GameManagerScript.taskCount = GameManagerScript.taskCount + 1, 10, spawnerID);
        AddToWR(p);
        GameManagerScript.tasks.Add(p);
        spawning = false;
    }

    public GameObject PeekFromWR()
    {
        if (Tasks.Count == 0)
        {
            return null;
        }
        return Tasks[0];
    }

    public void SendTowards(GameObject task) {
        task.GetComponent<TaskScript>().SendTo(transform.position - new Vector3(0, 0.125f, 0));
    }

    private void OnTriggerEnter(Collider other) {
        // Only rejects from this spawner are accepted, since the highway routes them by spawnerID.
        // The tag change stops the same task from being added twice.
        if (other.gameObject.tag == "rejectedTask" && other.gameObject.GetComponent<TaskScript>().spawnerID == spawnerID) {
            Tasks.Add(other.gameObject);
            other.gameObject.tag = "task";
        }
    }
}
