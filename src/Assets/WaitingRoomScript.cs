/*
 * Holds the tasks a level's servers have finished, in arrival order. The level moves the head on
 * to the next level's queues; for the last level, the game manager removes and destroys it.
 * Rejected tasks sent here by the highway join the list when they enter the trigger.
 */
using System.Collections.Generic;
using UnityEngine;

public class WaitingRoomScript : MonoBehaviour
{
    public List<GameObject> Tasks;
    public void SetWR(int levelID) {
        gameObject.name = "WR_" + levelID;
    }
    // Start is called before the first frame update
    private void Start()
    {
        Tasks = new List<GameObject>();
    }

    // Update is called once per frame
    private void Update()
    {
    }

    public bool AddToWR(GameObject task)
    {
        Tasks.Add(task);
        // The target is 0.125 below the room's centre, the same point SendTowards uses.
        task.GetComponent<TaskScript>().SendTo(transform.position - new Vector3(0, 0.125f, 0));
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
        // Unlike the spawner room, any rejected task is accepted here; the tag change keeps it
        // from being added twice.
        if (other.gameObject.tag == "rejectedTask") {
            Tasks.Add(other.gameObject);
            other.gameObject.tag = "task";
        }
    }
}
