/*
 * Routes defective tasks back upstream along a lane at z = offsetFromOrigin.z. A task rejected at
 * level n goes to level n-3's waiting room, or to its own spawner's room when n is 3 or less. It
 * steps sideways onto the lane, then along it to the target's X, then into the room.
 */
using System.Collections.Generic;
using UnityEngine;

public class RejectTaskScript : MonoBehaviour
{
    [SerializeField]
    public Vector3 offsetFromOrigin = new Vector3(0, 0, -15);
    public List<GameObject> levels;
    public List<GameObject> spawnerWaitingRooms;
    public void SetHighway() {
        gameObject.name = "RejectHighway";
    }
    public void Reject(GameObject task, GameObject server) {
        // For example, level 5 gives 2, so level 2's room; level 2 gives -1, so the spawner.
        int inboundWrLevelID = server.transform.parent.GetComponent<Level>().levelNumber - 3;
        Vector3 currPos = task.transform.position;
        currPos.z = offsetFromOrigin.z;
        task.GetComponent<TaskScript>().SendTo(currPos);
        if (inboundWrLevelID <= 0) {
            int ID = task.GetComponent<TaskScript>().spawnerID;
            // spawnerID is 1-based, matching the order the spawner rooms were created in.
            GameObject WR = spawnerWaitingRooms[ID - 1];
            currPos = WR.transform.position;
            currPos.z = offsetFromOrigin.z;
            task.GetComponent<TaskScript>().SendTo(currPos);
            WR.GetComponent<SpawnerWaitingRoomScript>().SendTowards(task);
        }
        else {
            GameObject WR = levels[inboundWrLevelID - 1].GetComponent<Level>().currWR;
            currPos = WR.transform.position;
            currPos.z = offsetFromOrigin.z;
            task.GetComponent<TaskScript>().SendTo(currPos);
            WR.GetComponent<WaitingRoomScript>().SendTowards(task);
        }
    }
}
