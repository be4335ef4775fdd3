/*
 * A bounded FIFO line of tasks laid out from startPoint, the head, back toward endPoint. Each
 * enqueued task is paired with the Time.time it arrived, so levels can compare waiting times
 * through PeekTask. Tasks mirrors taskList for viewing in the inspector. Each frame Update sends
 * every task a waypoint at its slot, so tasks shuffle forward as the head leaves. The lists are
 * created in Start, which therefore has to run before any enqueue.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

public class QueueScript : MonoBehaviour
{
    public Vector3 startPoint;
    public Vector3 endPoint;
    public int maxLength;
    public List<GameObject> Tasks;
    private List<TaskTimePair> taskList;
    
    [System.Serializable]
    public class TaskTimePair
    {
        public GameObject Task { get; set; }
        public float Time { get; set; }

        public TaskTimePair(GameObject task, float time)
        {
            Task = task;
            Time = time;
        }
    }

    public void SetQueue(GameObject parentLevel, Vector3 start, Vector3 end, int length, int levelID, int QueueID)
    {
        GetComponent<Transform>().parent = parentLevel.transform;
        startPoint = start;
        endPoint = end;
        maxLength = length;
        gameObject.name = "Queue_" + levelID + "." + QueueID;
    }
    // Start is called before the first frame update
    private void Start()
    {
        taskList = new List<TaskTimePair>();
        Tasks = new List<GameObject>();
    }

    public bool EnqueueTask(GameObject task)
    {
        // Refuses new tasks at capacity and returns false, leaving the task where it is.
        if (taskList.Count >= maxLength)
        {
            Debug.Log("List is at maximum capacity.");
            return false;
        }

        TaskTimePair taskPair = new TaskTimePair(task, Time.time);
        taskList.Add(taskPair);
        Tasks.Add(task);
        // A new task first heads to the tail end; Update then adds its slot position.
        task.GetComponent<TaskScript>().SendTo(endPoint);
        return true;
    }

    [CanBeNull]
    public GameObject DequeueTask()
    {
        if (taskList.Count == 0)
        {
            Debug.Log("List is empty.");
            return null;
        }

        TaskTimePair taskPair = taskList[0];
        taskList.RemoveAt(0);
        Tasks.RemoveAt(0);

        // Routes the task back to the head point before the server adds its own spot as the next
        // waypoint.
        taskPair.Task.GetComponent<TaskScript>().SendTo(startPoint);
        return taskPair.Task;
    }

    public TaskTimePair PeekTask()
    {
        if (taskList.Count == 0)
        {
            Debug.Log("List is empty.");
            return null;
        }
        return taskList[0];
    }

    // Update is called once per frame
    private void Update()
    {
        int index = 0;
        foreach (TaskTimePair taskPair in taskList)
        {
            GameObject task = taskPair.Task;
            Vector3 position = CalculatePosition(index);
            task.GetComponent<TaskScript>().SendTo(position);
            index++;
        }
    }

    /// <summary>
    /// Slot i sits i/maxLength of the way from start to end. For example, maxLength 4 gives
    /// fractions 0, 0.25, 0.5 and 0.75, so the last slot stops one step short of endPoint.
    /// </summary>
    private Vector3 CalculatePosition(int index)
    {
        float t = (float)index / maxLength;
        return Vector3.Lerp(startPoint, endPoint, t);
    }

    public int GetTaskCount()
    { 
        return taskList.Count;
    }
    public bool isFull() {
        // Equality is enough because EnqueueTask never lets the count pass maxLength.
        return taskList.Count == maxLength;
    }
}
