/*
 * Runs one stage of the pipeline each frame. It pairs a ready server with the inbound queue whose
 * head task was enqueued earliest and hands that task over. It then forwards the head of its
 * waiting room to the least-filled outbound queue once that task has reached the room.
 * GameManagerScript fills the fields through SetLevel and assigns outboundQueues afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

public class Level : MonoBehaviour
{
    public int levelNumber;
    public string levelName;
    public List<GameObject> servers;
    public List<GameObject> inboundQueues;
    public List<GameObject> outboundQueues;
    public GameObject currWR;
    public GameObject nonServingServer;
    public GameObject lowestTimeInboundQueue;

    public void SetLevel(int id, string name, List<GameObject> queues, List<GameObject> serversList, GameObject WR)
    {
        levelNumber = id;
        // An empty name from the JSON falls back to "Level_" plus the id, for example Level_2.
        if (name != "")
        {
            levelName = name;
        }
        else
        {
            levelName = "Level_" + id;
        }
        gameObject.name = levelName;
        inboundQueues = queues;
        servers = serversList;
        currWR = WR;
    }

    // Update is called once per frame
    private void Update()
    {
        // A chosen server is kept across frames until some queue has a task, so the search only
        // reruns after a handoff clears it.
        if (nonServingServer == null) {
            foreach (GameObject server in servers) {
                if (server.GetComponent<ServerScript>().Status == Status.Ready) {
                    nonServingServer = server;
                    break;
                }
                else {
                    nonServingServer = null;
                }
            }
        }
        if (lowestTimeInboundQueue == null) {
            float minTime = float.MaxValue;
            foreach (GameObject queueInst in inboundQueues) {
                QueueScript queue = queueInst.GetComponent<QueueScript>();
                if (queue.GetTaskCount() > 0) {
                    float currentTime = queue.PeekTask().Time;
                    // Time is the Time.time at enqueue, so the smallest value has waited longest;
                    // with <= a later queue wins a tie.
                    if (currentTime <= minTime) {
                        minTime = currentTime;
                        lowestTimeInboundQueue = queueInst;
                    }
                }
            }
        }
        if (nonServingServer != null && lowestTimeInboundQueue != null) {
            // DequeueTask first routes the task back to the queue's start point, and process_task
            // then adds the server's spot and marks it Serving, so it is not picked again.
            nonServingServer.GetComponent<ServerScript>().process_task(lowestTimeInboundQueue.GetComponent<QueueScript>().DequeueTask());
            // Clearing both choices forces a fresh search next frame.
            nonServingServer = null;
            lowestTimeInboundQueue = null;
        }
        if (currWR != null) {
            WaitingRoomScript waitingRoom = this.currWR.GetComponent<WaitingRoomScript>();
            if (waitingRoom.Tasks.Count > 0) {
                GameObject outboundQueueWithLowestTasks = null;
                int lowestTasks = int.MaxValue;
                foreach (GameObject queueInst in this.outboundQueues) {
                    QueueScript queue = queueInst.GetComponent<QueueScript>();
                    // Full queues are skipped; among equally filled queues, <= picks the later one
                    // in the list.
                    if (!queue.isFull()) {
                        int tasks = queue.GetTaskCount();
                        if (tasks <= lowestTasks) {
                            lowestTasks = tasks;
                            outboundQueueWithLowestTasks = queueInst;
                        }
                    }
                }
                GameObject candidate = waitingRoom.PeekFromWR();
                // The head task moves only after reaching its last waypoint at the room; if every
                // outbound queue is full, it stays. Count > 0 guarantees the candidate is not
                // null.
                if (outboundQueueWithLowestTasks != null && candidate.GetComponent<TaskScript>().atLastPos()) {
                    candidate = waitingRoom.RemoveFromWR();
                    outboundQueueWithLowestTasks.GetComponent<QueueScript>().EnqueueTask(candidate);
                }
            }
        }
    }
}
